using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Stubs;

namespace BelvoVio.Tests.LocalChannel;

// A client of the served channel: connects to the pipe published in the data dir and shakes hands
// for the role, then sends operations on its session.
internal sealed class ChannelClient(NamedPipeClientStream pipe) : IAsyncDisposable
{
    private readonly string clientNonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private JsonElement handshake;

    public static async Task<ChannelClient> Connect(string dataDir, PipeKind kind, Guid installation, string role)
    {
        using var published = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "channel.json")));
        return await Connect(published.RootElement.GetProperty(kind.ToString()).GetProperty("name").GetString()!, installation, role, Guid.NewGuid());
    }

    // A pipe by its name, for the attempt the client chose (the role helper's).
    public static async Task<ChannelClient> Connect(string name, Guid installation, string role, Guid attempt)
    {
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        var client = new ChannelClient(pipe);
        try { await client.Handshake(installation, role, attempt); }
        catch { await client.DisposeAsync(); throw; }
        return client;
    }

    private async Task Handshake(Guid installation, string role, Guid attempt) =>
        handshake = await Exchange(new { schemaVersion = 2, installationId = installation, attemptId = attempt, role, clientNonce });

    public Task<JsonElement> Send(string operation, object payload) => Exchange(new
    {
        schemaVersion = 2, sessionId = handshake.GetProperty("sessionId").GetGuid(), clientNonce,
        serverNonce = handshake.GetProperty("serverNonce").GetString(), requestId = Guid.NewGuid(), operation, payload
    });

    private async Task<JsonElement> Exchange(object message)
    {
        await ChannelWire.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(message), default);
        return JsonDocument.Parse(await ChannelWire.ReadAsync(pipe, default)).RootElement.Clone();
    }

    public ValueTask DisposeAsync() => pipe.DisposeAsync();
}

// The Linux peer facts with the uid the test plays (root for the administrator, another for the App).
internal sealed class AsUser : IPeerIdentity
{
    private readonly PeerCredentials os = new();
    public uint Uid;
    public ProcessFacts Client(NamedPipeServerStream pipe) => As(os.Client(pipe));
    public ProcessFacts Process(uint processId) => As(os.Process(processId));
    private ProcessFacts As(ProcessFacts facts) => facts with { Token = PeerCredentials.Token(Uid, facts.Token.SessionId) };
}

// The test host's own image stands for the installed App.
internal sealed class Trust : IInstalledImageTrust
{
    public bool Verify(ProcessFacts process, PeerKind kind) => process.Image == Environment.ProcessPath;
}
