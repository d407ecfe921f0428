using System.IO.Pipes;

namespace BelvoVio.LocalChannel;

/// <summary>Reads a pipe client's process facts from the operating system, never from the bytes it
/// sends.</summary>
public interface IPeerIdentity
{
    /// <summary>The facts of the process at the other end of an accepted pipe.</summary>
    ProcessFacts Client(NamedPipeServerStream pipe);

    /// <summary>The facts of one process, read again; throws when it cannot be read.</summary>
    ProcessFacts Process(uint processId);
}
