/*
 * Tests ChannelSession and ChannelAuthority directly on paired named pipes, without the role
 * service around them. Connect makes a uniquely named single-instance pipe server and starts Serve
 * on it in the background. It then returns a client together with a task that ends with the
 * session's close reason: "closed" when the client goes away, or the refusal reason. Every session
 * in a test shares the one ChannelAuthority field. So a context revision or approval committed
 * over one connection is seen by the next. Two more tests cover ClosedTokenLog's folding and line
 * cap, and Base64Url and JCS number formatting.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelvoVio.LocalChannel;

namespace BelvoVio.Tests.LocalChannel;

public sealed class LocalChannelTests
{
    /// <summary>
    /// Shared empty-object payload, parsed once for all tests.
    /// </summary>
    private static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement;
    private readonly Guid installation = Guid.NewGuid();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own authority and
    /// installation id.
    /// </summary>
    private readonly ChannelAuthority authority;

    public LocalChannelTests() => authority = new ChannelAuthority(installation, TimeProvider.System);

    /// <summary>
    /// Every operation answers ok with a venue status in the given phase, after handing the
    /// operation name and session to the optional observer.
    /// </summary>
    private static IChannelOperations Answer(string phase, Action<string, ChannelSession>? seen = null) =>
        new Ops((operation, session) => { seen?.Invoke(operation, session); return new OperationResult("ok", new ChannelStatus("venue", phase)); });

    [Fact]
    public async Task AppSessionHandshakesAndReadsStatus()
    {
        var (app, closed) = await Connect(PipeKind.App, PeerKind.App, Answer("ready"));
        var reply = await app.Handshake(installation);
        Assert.Equal(installation, reply.GetProperty("installationId").GetGuid());
        Assert.Equal("venue", reply.GetProperty("role").GetString());

        var status = await app.Send("status", Empty);
        Assert.Equal("ok", status.GetProperty("outcome").GetString());
        Assert.Equal("ready", status.GetProperty("status").GetProperty("phase").GetString());
        // Disposing the client ends the server's next read, so Serve finishes with "closed".
        await app.DisposeAsync();
        Assert.Equal("closed", await closed);
    }

    [Fact]
    public async Task AdminApprovalIsBurnedOnceByTheBoundApp()
    {
        // setContext runs on (Control, Admin) and commits the context revision an approval binds to.
        var revision = Guid.NewGuid();
        // The observer commits the revision on the session, which is what later makes
        // authority.ContextRevision equal it.
        var (admin, adminClosed) = await Connect(PipeKind.Control, PeerKind.Admin,
            Answer("ready", (_, session) => session.CommitContextReadback(revision)));
        await admin.Handshake(installation);
        Assert.Equal("ok", (await admin.Send("setContext", Json(new { venueId = Guid.NewGuid() }))).GetProperty("outcome").GetString());
        await admin.DisposeAsync();
        // Waiting for the server side to finish before reading the authority ensures the session
        // has fully ended.
        await adminClosed;
        Assert.Equal(revision, authority.ContextRevision);

        var paired = 0;
        // While the bound operation runs, the session reports "pair" as ExecutingBound; paired
        // counts how often it actually executed.
        var appOps = Answer("paired", (operation, session) => { Assert.Equal("pair", session.ExecutingBound); paired++; });
        var pair = Json(new { pairingId = Guid.NewGuid(), pairingCode = "0123456789ABCDEFGHJK" });
        var (app, appClosed) = await Connect(PipeKind.App, PeerKind.App, appOps);
        await app.Handshake(installation);
        var nonce = (await app.Send("hello", Empty)).GetProperty("status").GetProperty("bindingNonce").GetString()!;
        // The binding nonce is base64 of 32 bytes.
        Assert.Equal(32, Convert.FromBase64String(nonce).Length);

        // Authorize approves the nonce over its own admin Control connection while this App
        // session stays open and waiting.
        Assert.Equal("ok", await Authorize(nonce, revision));
        Assert.Equal("ok", (await app.Send("pair", pair)).GetProperty("outcome").GetString());
        Assert.Equal(1, paired);
        // The burned session left the waiting set, so its nonce cannot be approved again.
        Assert.Equal("refused", await Authorize(nonce, revision));

        // A second App session says hello but its nonce is never approved, so pair closes it with
        // the reason asserted below and the counter stays at 1.
        var (again, againClosed) = await Connect(PipeKind.App, PeerKind.App, appOps);
        await again.Handshake(installation);
        await again.Send("hello", Empty);
        await Assert.ThrowsAnyAsync<IOException>(() => again.Send("pair", pair));
        Assert.Equal("op:approvalNotBurned:burn:noApproval", await againClosed);
        Assert.Equal(1, paired);
        await app.DisposeAsync();
        await appClosed;
    }

    [Fact]
    public async Task MalformedFramesCloseTheSessionWithTheirReason()
    {
        var (big, bigClosed) = await Connect(PipeKind.App, PeerKind.App, Answer("ready"));
        var frame = new byte[4 + ChannelWire.MaxFrame + 1];
        // The length prefix claims one byte more than MaxFrame; the frame is refused with the bare
        // reason "refused", before any handshake.
        BinaryPrimitives.WriteInt32LittleEndian(frame, ChannelWire.MaxFrame + 1);
        await big.Pipe.WriteAsync(frame);

        var (duplicate, duplicateClosed) = await Connect(PipeKind.App, PeerKind.App, Answer("ready"));
        await duplicate.Handshake(installation);
        // A repeated property in an envelope after a good handshake closes the session as
        // op:refused.
        await ChannelWire.WriteAsync(duplicate.Pipe, Encoding.UTF8.GetBytes("""{"schemaVersion":2,"schemaVersion":2}"""), default);

        var (old, oldClosed) = await Connect(PipeKind.App, PeerKind.App, Answer("ready"));
        // A version 1 handshake gets no reply; the session closes with handshake:schema.
        await old.Handshake(installation, schemaVersion: 1);

        Assert.Equal("refused", await bigClosed);
        Assert.Equal("op:refused", await duplicateClosed);
        Assert.Equal("handshake:schema", await oldClosed);
        // After each refusal the server disposes its end, so a read on any of the three clients
        // throws.
        foreach (var client in new[] { big, duplicate, old })
            await Assert.ThrowsAnyAsync<IOException>(() => ChannelWire.ReadAsync(client.Pipe, default));
    }

    [Fact]
    public void ClosedTokenLogWritesFoldsRepeatsAndCaps()
    {
        var path = Path.Combine(Path.GetTempPath(), "belvovio-closed-" + Guid.NewGuid().ToString("N") + ".log");
        // A fixed clock gives every line the same stamp; maxLines of 6 counts the final capped
        // marker as well.
        var log = new ClosedTokenLog(_ => path, maxLines: 6, () => new DateTime(2026, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc));
        var attempt = Guid.NewGuid();
        // A line recorded with an attempt id shows it in "N" form; lines without one show "-" in
        // its place.
        log.Record("app:pair:ok", attempt);
        // Three net:down records produce net:down, then net:repeated:2 once a different token
        // arrives. The token with a space is written as invalidToken. After "a" the sixth line is
        // capped, and b and c are dropped.
        foreach (var token in new[] { "net:down", "net:down", "net:down", "bad token", "a", "b", "c" })
            log.Record(token);
        // The file is read only after Flush.
        log.Flush();

        var stamp = "2026-01-02T03:04:05.678Z ";
        Assert.Equal(
            [stamp + attempt.ToString("N") + " app:pair:ok", stamp + "- net:down", stamp + "- net:repeated:2",
             stamp + "- invalidToken", stamp + "- a", stamp + "- capped"],
            File.ReadAllLines(path));
        File.Delete(path);
    }

    [Fact]
    public void Base64UrlTokensAreReadAndJcsNumbersWrittenCanonically()
    {
        // Unpadded URL-alphabet input of six characters decodes to the four bytes asserted.
        Assert.True(Base64Url.IsArgvBase64Url("AQID_w", out var bytes));
        Assert.Equal(new byte[] { 1, 2, 3, 255 }, bytes);
        Assert.False(Base64Url.IsCanonicalBase64Url("", out _));
        // Six characters carry 36 bits for 32 bits of data; "x" leaves a nonzero bit in the 4
        // unused bits where "w" does not, so only the "w" form is canonical.
        Assert.False(Base64Url.IsCanonicalBase64Url("AQID_x", out _));

        static string Jcs(double value)
        {
            // 32 bytes on the stack holds the longest of the values tested here.
            Span<byte> text = stackalloc byte[32];
            Assert.True(SharedValues.TryJcsNumberToBytes(value, text, out var written));
            return Encoding.ASCII.GetString(text[..written]);
        }
        // JCS writes numbers as ECMAScript does: plain digits from 1e-6 up to just below 1e21,
        // exponent form outside that range. That is why 1e-6 gives 0.000001 and 1.5e15 gives full
        // digits, while 1.5e-7 and 1e21 use an exponent.
        Assert.Equal(["1.5e+21", "1.05e+25", "1e+21", "1.5e-7", "5e-324", "0.000001", "1500000000000000", "-0.25"],
            new[] { 1.5e21, 1.05e25, 1e21, 1.5e-7, 5e-324, 1e-6, 1.5e15, -0.25 }.Select(Jcs));
    }

    /// <summary>
    /// Approves a nonce for the pair operation over a fresh admin Control session. It passes this
    /// process's pid as the App's pid and the given revision, and returns the outcome only after
    /// that session has closed.
    /// </summary>
    private async Task<string> Authorize(string nonce, Guid revision)
    {
        var (admin, closed) = await Connect(PipeKind.Control, PeerKind.Admin, Answer("ready"));
        await admin.Handshake(installation);
        var reply = await admin.Send("authorizePair", JsonSerializer.SerializeToElement(
            new AuthorizationPayload(Guid.NewGuid(), (uint)Environment.ProcessId, nonce, revision, "pair"), ChannelJson.Default.AuthorizationPayload));
        await admin.DisposeAsync();
        await closed;
        return reply.GetProperty("outcome").GetString()!;
    }

    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    // One accepted connection, served the way the role service joins the part: a counted
    // connection, a session for the pipe and peer, then handshake and envelopes until it closes.
    private async Task<(Client, Task<string>)> Connect(PipeKind kind, PeerKind peer, IChannelOperations operations)
    {
        // A fresh name per call keeps concurrent connections and parallel tests from sharing a
        // pipe; the server allows one instance.
        var name = "belvovio-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Serve starts first and waits for the connection, so the client's ConnectAsync below has
        // a server to reach.
        var closed = Serve(server, kind, peer, operations);
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        return (new Client(pipe), closed);
    }

    private async Task<string> Serve(NamedPipeServerStream pipe, PipeKind kind, PeerKind peer, IChannelOperations operations)
    {
        await using var _ = pipe;
        await pipe.WaitForConnectionAsync();
        // Each counted EnterConnection is paired with LeaveConnection in the finally block,
        // whatever way the session ends.
        Assert.True(authority.EnterConnection());
        // The peer pid is this process's own, and the session checks liveness through
        // pipe.IsConnected.
        using var session = new ChannelSession(authority, kind, peer, ChannelRole.Venue, (uint)Environment.ProcessId, () => pipe.IsConnected);
        try
        {
            // The first frame must be the handshake; only after its reply is written does the loop
            // accept envelopes.
            var handshake = (HandshakeReply)session.Handshake(await ChannelWire.ReadAsync(pipe, default));
            await ChannelWire.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(handshake, ChannelJson.Default.HandshakeReply), default);
            while (true)
            {
                // Loops until a read hits end of stream (returned as "closed") or the session
                // throws a refusal carrying its reason.
                var reply = (EnvelopeReply)await session.Operate(await ChannelWire.ReadAsync(pipe, default), operations, default);
                await ChannelWire.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(reply, ChannelJson.Default.EnvelopeReply), default);
            }
        }
        catch (ChannelRefusedException refused) { return refused.Reason; }
        catch (EndOfStreamException) { return "closed"; }
        finally { authority.LeaveConnection(); }
    }

    /// <summary>
    /// Test client that keeps the server nonce and session id from its handshake and puts them into
    /// every envelope.
    /// </summary>
    private sealed class Client(NamedPipeClientStream pipe) : IAsyncDisposable
    {
        public NamedPipeClientStream Pipe => pipe;
        private readonly string clientNonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        private string serverNonce = "";
        private Guid sessionId;

        public async Task<JsonElement> Handshake(Guid installation, int schemaVersion = 2)
        {
            await ChannelWire.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(
                new HandshakeRequest(schemaVersion, installation, Guid.NewGuid(), "venue", clientNonce), ChannelJson.Default.HandshakeRequest), default);
            // The server sends no reply to an old schema, so reading one would only fail; Empty is
            // returned instead.
            if (schemaVersion != 2)
                return Empty;
            var reply = await Read();
            serverNonce = reply.GetProperty("serverNonce").GetString()!;
            sessionId = reply.GetProperty("sessionId").GetGuid();
            return reply;
        }

        public async Task<JsonElement> Send(string operation, JsonElement payload)
        {
            // Envelopes always claim schema 2 and a fresh request id.
            await ChannelWire.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(
                new EnvelopeRequest(2, sessionId, clientNonce, serverNonce, Guid.NewGuid(), operation, payload), ChannelJson.Default.EnvelopeRequest), default);
            return await Read();
        }

        private async Task<JsonElement> Read() => JsonDocument.Parse(await ChannelWire.ReadAsync(pipe, default)).RootElement.Clone();

        public ValueTask DisposeAsync() => pipe.DisposeAsync();
    }

    /// <summary>
    /// Passes only the operation name and session to the delegate; the payload and cancellation
    /// token are ignored.
    /// </summary>
    private sealed class Ops(Func<string, ChannelSession, OperationResult> run) : IChannelOperations
    {
        public Task<OperationResult> ExecuteAsync(string operation, JsonElement payload, ChannelSession session, CancellationToken cancellation) =>
            Task.FromResult(run(operation, session));
    }
}
