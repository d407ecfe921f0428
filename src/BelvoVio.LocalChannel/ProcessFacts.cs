namespace BelvoVio.LocalChannel;

/// <summary>OS-asserted facts about a connected peer. Every field comes from the operating system
/// about a process already at the end of the pipe — never from bytes the client sends.</summary>
public sealed record ProcessFacts(
    uint Id,
    long CreationTime,
    string Image,
    string CommandLine,
    TokenFacts Token,
    bool Alive);
