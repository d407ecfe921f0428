using System.Text;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Logging;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Pairing;

namespace BelvoVio.Server.Core.Hosting;

/// <summary>
/// The venue role's pairing: options bound to this installation, the one enrollment store in
/// <c>&lt;data-dir&gt;/pairing</c> (DPAPI on Windows, the given protector elsewhere), the pairing
/// service and its channel operations in front of the role's own. Once enrolled, at start or on a
/// confirmed pairing, the credential is masked in the logs and <see cref="Enrolled"/> completes; the
/// enrollment is read back through <see cref="Read"/>, from the same store.
/// </summary>
internal sealed class VenuePairing : IDisposable
{
    private readonly SecretRedactor redactor;
    private readonly TaskCompletionSource enrolled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DurableEnrollmentStore store;

    internal VenuePairing(string dataDirectory, Guid installationId, RoleChannelOperations roleOperations,
        IEnrollmentProtector protector, IClosedTrace trace, SecretRedactor redactor)
    {
        this.redactor = redactor;
        // The App and the service are one installation: the App handshakes with the id the service publishes.
        Options = new PairingOptions(true, ChannelIdentity.Compiled.Issuer, installationId, installationId,
            RoleInstallPolicy.Service(InstallRole.VenueServer).Sid, Path.Combine(dataDirectory, "pairing"));
        Directory.CreateDirectory(Options.DataDirectory);
        Func<Guid?> committedVenue = () => roleOperations.VenueId;
        store = OperatingSystem.IsWindows()
            ? new WindowsEnrollmentStore(Options, RequireDirectory, committedVenue)
            : new DurableEnrollmentStore(Options, protector, path => { RequireDirectory(); NoLink(path); }, committedVenue);
        Service = new PairingService(Options, new PairingCloud(trace), new Committing(store, Enroll), committedVenue) { Trace = trace };
        Operations = new PairingChannelOperations(Service, Options, roleOperations);
        try
        {
            using var record = store.Read();
            if (record is not null) Enroll(record);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            trace.Record("pairing:read:" + ClosedToken.Of(failure));
        }
    }

    internal PairingOptions Options { get; }

    internal PairingService Service { get; }

    internal IChannelOperations Operations { get; }

    /// <summary>Completes once this installation holds an enrollment.</summary>
    internal Task Enrolled => enrolled.Task;

    /// <summary>The committed enrollment, or null; the caller disposes it.</summary>
    internal EnrollmentRecord? Read() => store.Read();

    private void Enroll(EnrollmentRecord record)
    {
        redactor.SetSecrets(Encoding.ASCII.GetString(record.Credential));
        enrolled.TrySetResult();
    }

    private void RequireDirectory()
    {
        if (!Directory.Exists(Options.DataDirectory)) throw new PairingRefusal();
        NoLink(Options.DataDirectory);
    }

    private static void NoLink(string path)
    {
        if (new FileInfo(path).LinkTarget is not null) throw new PairingRefusal();
    }

    public void Dispose() => Service.Dispose();

    // The store as the pairing service sees it: a commit that lands enrolls the role.
    private sealed class Committing(DurableEnrollmentStore store, Action<EnrollmentRecord> committed)
        : IEnrollmentStore, IEnrollmentReadiness
    {
        public bool AwaitingInvitation => store.AwaitingInvitation;
        public EnrollmentRecord? Read() => store.Read();
        public bool Begin(Guid pairingId) => store.Begin(pairingId);
        public bool ReleaseUnissued(Guid pairingId) => store.ReleaseUnissued(pairingId);
        public void Dispose() => store.Dispose();

        public bool Commit(EnrollmentRecord record)
        {
            if (!store.Commit(record)) return false;
            committed(record);
            return true;
        }
    }
}
