namespace BelvoVio.LocalChannel;

/// <summary>Decides whether a peer's installed image is trusted for the given peer kind.</summary>
public interface IInstalledImageTrust
{
    /// <summary>
    /// Implementations decide trust for one peer kind; the overload below derives its refusal text
    /// from this answer alone.
    /// </summary>
    bool Verify(ProcessFacts process, PeerKind kind);

    /// <summary>As <see cref="Verify(ProcessFacts, PeerKind)"/>, naming the refusal.</summary>
    public bool Verify(ProcessFacts process, PeerKind kind, out string why)
    {
        var trusted = Verify(process, kind);
        // An empty reason always accompanies a true result.
        why = trusted ? "" : "untrusted";
        return trusted;
    }
}
