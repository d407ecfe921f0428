/*
 * Relays a bound app's pairing request from a helper pipe session to the service's control pipe,
 * and hands every other operation to a setup handler. HelperPairingOperations first checks that
 * the session is the live helper session of the bound app's process. It then builds an
 * authorization payload, opens a WindowsChannelClient to the control pipe, sends "authorizePair"
 * and turns the service's outcome into an OperationResult. WindowsChannelClient checks the
 * server's identity before the handshake, before each send and after each parsed reply, and it
 * ties every envelope to the session id and both nonces. Request and reply buffers are zeroed once
 * they are used.
 */
using System;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;

namespace BelvoVio.LocalChannel;

public sealed class HelperPairingOperations : IChannelOperations
{
    private readonly ChannelRole role;
    private readonly string committedServiceCommand;
    private readonly ProcessFacts boundApp;
    /// <summary>
    /// Returns Guid.Empty while no context is committed, and Authorization turns that into a null
    /// payload for every operation except checkPair.
    /// </summary>
    private readonly Func<Guid> readCommittedContextRevision;
    /// <summary>
    /// Called on each bindPair inside the try block, so a failure to read it is logged at the stage
    /// controlUnreadable.
    /// </summary>
    private readonly Func<PublishedChannel> readControlChannel;
    private readonly IChannelOperations setupOperations;
    private readonly IInstalledImageTrust serviceTrust;
    /// <summary>
    /// Optional; when it is null, the noContext log token has no reason suffix.
    /// </summary>
    private readonly Func<string>? noContextReason;
    private readonly IClosedTrace log;

    public HelperPairingOperations(
        ChannelRole role,
        string committedServiceCommand,
        ProcessFacts boundApp,
        Func<Guid> readCommittedContextRevision,
        Func<PublishedChannel> readControlChannel,
        IChannelOperations setupOperations,
        IInstalledImageTrust serviceTrust,
        IClosedTrace? trace = null,
        Func<string>? noContextReason = null)
    {
        this.role = role;
        this.committedServiceCommand = committedServiceCommand;
        this.boundApp = boundApp;
        this.readCommittedContextRevision = readCommittedContextRevision;
        this.readControlChannel = readControlChannel;
        this.setupOperations = setupOperations;
        this.serviceTrust = serviceTrust;
        this.noContextReason = noContextReason;
        // With a null trace, NoClosedTrace.Instance is used, so Note can call log.Record without a
        // null check.
        log = trace ?? NoClosedTrace.Instance;
    }

    /// <summary>
    /// The session gate runs before the operation name is looked at, so even operations bound for
    /// setupOperations are refused unless they come from the live helper-pipe session of the bound
    /// app's process id.
    /// </summary>
    public async Task<OperationResult> ExecuteAsync(string operation, JsonElement payload, ChannelSession session, CancellationToken cancellation)
    {
        if (session.Kind != PipeKind.Helper || session.Peer != PeerKind.App || session.ProcessId != boundApp.Id || !session.Live)
        {
            // Op reduces unknown operation names to "op". The suffix is sessionNotLive only when
            // the session is dead; a live session that fails on kind, peer or process id logs
            // notBoundApp.
            Note(Op(operation) + (session.Live ? ":notBoundApp" : ":sessionNotLive"), session);
            return new OperationResult("refused", Status("degraded"));
        }
        // Only bindPair is handled here; any other name goes unchanged to setupOperations with the
        // same session and cancellation.
        if (operation != "bindPair")
        {
            return await setupOperations.ExecuteAsync(operation, payload, session, cancellation);
        }

        // Null means the requested operation needs a committed context revision and none is
        // committed yet, so the app is told awaitingContext.
        AuthorizationPayload? authorization = Authorization(payload, boundApp.Id, readCommittedContextRevision);
        if (authorization is null)
        {
            Note("bindPair:noContext:" + Approved(payload) + (noContextReason == null ? "" : ":" + NoContext()), session);
            return new OperationResult("refused", Status("awaitingContext"));
        }

        // Serialized before the try so that the outer finally zeroes it at whatever stage the
        // exchange fails.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(authorization, ChannelJson.Default.AuthorizationPayload);
        // stage moves forward before each step so that the catch can log the step that failed; the
        // first value covers readControlChannel throwing.
        string stage = "controlUnreadable";
        try
        {
            PublishedChannel published = readControlChannel();
            stage = "serviceConnect";
            // await using disposes the client on every exit from this block, which closes the pipe
            // and releases the control gate entry.
            await using WindowsChannelClient control = await WindowsChannelClient.ConnectService(role, PipeKind.Control, published, committedServiceCommand, session.AttemptId, cancellation, serviceTrust);
            stage = "serviceSend";
            // SendAsync zeroes the array it is given, which is bytes itself; the outer finally
            // still zeroes it when the failure comes before this call.
            byte[] reply = await control.SendAsync("authorizePair", bytes, cancellation);
            stage = "serviceReply";
            try
            {
                using JsonDocument document = JsonDocument.Parse(reply);
                string? outcome = document.RootElement.GetProperty("outcome").GetString();
                // Example: outcome "ok" for a checkPair payload logs bindPair:ok:checkPair. An
                // outcome other than refused or unconfirmed is logged as invalid, but the raw
                // outcome string is still returned to the caller.
                string token = outcome == "ok"
                    ? "bindPair:ok:" + authorization.Operation
                    : "bindPair:serviceReply:" + (outcome is "refused" or "unconfirmed" ? outcome : "invalid");
                Note(token, session);
                // The status is awaitingInvitation whatever the service decided; the decision is
                // carried only by the outcome string.
                return new OperationResult(outcome, Status("awaitingInvitation"));
            }
            finally
            {
                // The JsonDocument is disposed at the end of the try, before this zeroes the reply
                // bytes it was parsed from.
                CryptographicOperations.ZeroMemory(reply);
            }
        }
        catch (Exception exception)
        {
            // The client turns its own failures into ChannelRefusedException, so a raw
            // cancellation here is logged as timeout and every other exception is reduced by
            // ClosedToken.Of.
            Note("bindPair:" + stage + ":" + (exception is OperationCanceledException ? "timeout" : ClosedToken.Of(exception)), session);
            return new OperationResult("refused", Status("degraded"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// checkPair is the only operation that skips reading the revision and carries a null
    /// ContextRevision. For any other operation an empty committed revision returns null. Each call
    /// mints a fresh AuthorizationId. A missing bindingNonce property throws from GetProperty,
    /// while a JSON null gives a null BindingNonce.
    /// </summary>
    internal static AuthorizationPayload? Authorization(JsonElement bindPair, uint appProcessId, Func<Guid> readCommittedContextRevision)
    {
        string operation = ChannelWire.Operation(bindPair);
        Guid? contextRevision = null;
        if (operation != "checkPair")
        {
            Guid revision = readCommittedContextRevision();
            if (revision == Guid.Empty)
            {
                return null;
            }
            contextRevision = revision;
        }
        return new AuthorizationPayload(Guid.NewGuid(), appProcessId, bindPair.GetProperty("bindingNonce").GetString(), contextRevision, operation);
    }

    private ChannelStatus Status(string state)
    {
        // Only the lowercased role name and the state are filled in; every other ChannelStatus
        // field is left null.
        return new ChannelStatus(role.ToString().ToLowerInvariant(), state, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// The reason callback is only called when it is non-null, which ExecuteAsync checks. Its failures
    /// become "unknown" so that logging cannot turn a refusal into an exception.
    /// </summary>
    private string NoContext()
    {
        try
        {
            return ClosedToken.Of(noContextReason!());
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return "unknown";
        }
    }

    private static string Approved(JsonElement bindPair)
    {
        try
        {
            return ChannelWire.Operation(bindPair);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Names outside this fixed set are logged as "op", so caller-chosen text does not reach the
    /// log.
    /// </summary>
    private static string Op(string operation)
    {
        bool known = operation is "setupStatus" or "setContext" or "bindPair" or "migrateGateway" or "removeRole";
        return known ? operation : "op";
    }

    /// <summary>
    /// Logging failures other than OutOfMemoryException are swallowed so that a broken trace cannot
    /// change what ExecuteAsync returns; an empty attempt id is recorded as null.
    /// </summary>
    private void Note(string token, ChannelSession session)
    {
        try
        {
            log.Record(token, session.AttemptId == Guid.Empty ? null : session.AttemptId);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }
}

/// <summary>
/// Serialized through ChannelJson.Default and sent to the service as the body of authorizePair.
/// </summary>
internal sealed record AuthorizationPayload(Guid AuthorizationId, uint AppProcessId, string? BindingNonce, Guid? ContextRevision, string Operation);

/// <summary>
/// One connection to a service pipe: a handshake on connect, then request/reply envelopes, all
/// under a single 30-second deadline that starts when the client is constructed.
/// </summary>
public sealed class WindowsChannelClient : IAsyncDisposable
{
    private const uint PipeAccess = 0x00100083u;
    private const uint OpenExisting = 3u;
    private const uint PipeFlags = 0x40110000u;

    private readonly NamedPipeClientStream pipe;
    /// <summary>
    /// Rechecks the server's identity; on false it leaves the failure reason in verifyFailure for
    /// the caller to throw.
    /// </summary>
    private readonly Func<bool> verify;
    private Guid sessionId;
    /// <summary>
    /// State 0 is before any send, 1 is after an opening hello, and 2 is after any other send, a
    /// failure or disposal. Example: on a fresh client, "hello" moves to 1, then one operation that
    /// BoundOperation allows moves to 2, and any later send is refused.
    /// </summary>
    private int state;
    private bool disposed;
    /// <summary>
    /// Held only for control pipes and released last in DisposeAsync, so the gate stays held for as
    /// long as the pipe is open.
    /// </summary>
    private readonly IDisposable? gateEntry;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafePipeHandle CreateFileW(string path, uint access, uint sharing, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

    private readonly CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    private readonly string clientNonce = ChannelWire.NewNonce();
    /// <summary>
    /// Empty until the handshake succeeds; it is then echoed in every envelope together with
    /// clientNonce and sessionId.
    /// </summary>
    private string serverNonce = "";
    private string verifyFailure = "verify";

    private WindowsChannelClient(NamedPipeClientStream pipe, IDisposable? gateEntry, Func<bool> verify)
    {
        this.pipe = pipe;
        this.gateEntry = gateEntry;
        this.verify = verify;
    }

    /// <summary>
    /// Uses ControlConnectionGate.Process as the gate for control connections.
    /// </summary>
    public static Task<WindowsChannelClient> ConnectService(ChannelRole role, PipeKind kind, PublishedChannel published, string committedBinaryPath, Guid attemptId, CancellationToken cancellation, IInstalledImageTrust? serviceTrust = null)
    {
        return ConnectService(role, kind, published, committedBinaryPath, attemptId, cancellation, serviceTrust, ControlConnectionGate.Process);
    }

    internal static async Task<WindowsChannelClient> ConnectService(ChannelRole role, PipeKind kind, PublishedChannel published, string committedBinaryPath, Guid attemptId, CancellationToken cancellation, IInstalledImageTrust? serviceTrust, ControlConnectionGate controlGate)
    {
        bool supported = kind is PipeKind.Control or PipeKind.Helper or PipeKind.Updater;
        if (!supported || string.IsNullOrEmpty(published.Name) || published.InstallationId == Guid.Empty)
        {
            throw new ChannelRefusedException("arguments");
        }
        // The verify closure dereferences serviceTrust with the null-forgiving operator for
        // control pipes, so it must be present here.
        if (kind == PipeKind.Control && serviceTrust == null)
        {
            throw new ChannelRefusedException("noServiceTrust");
        }

        string service = kind == PipeKind.Updater ? RoleInstallPolicy.UpdaterServiceName : ChannelPolicy.Service(role);
        // The gate entry is taken before the pipe is opened; it is released in the catch below if
        // opening fails, and by DisposeAsync after that.
        IDisposable? gateEntry = kind == PipeKind.Control ? await controlGate.EnterAsync(cancellation) : null;

        NamedPipeClientStream pipe;
        try
        {
            pipe = OperatingSystem.IsWindows() ? Open(published.Name) : ServerPipeIdentity.Open(published.Name);
        }
        catch
        {
            gateEntry?.Dispose();
            throw;
        }

        // Captured by the closure: the first verification that succeeds records the server process
        // creation time. Example: created 500 at the handshake and 700 on a later reply fails with
        // serviceRestarted.
        long? serviceCreated = null;
        WindowsChannelClient? client = null;
        // client is assigned before verify can first run in Handshake, so the closure's client!
        // assignments reach this instance.
        client = new WindowsChannelClient(pipe, gateEntry, () =>
        {
            string? mismatch = OperatingSystem.IsWindows() ? WindowsServiceIdentity.Mismatch(pipe.SafePipeHandle, service, committedBinaryPath) : ServerPipeIdentity.Mismatch(pipe.SafePipeHandle, service, committedBinaryPath);
            if (mismatch != null)
            {
                client!.verifyFailure = mismatch;
                return false;
            }
            // Helper and updater pipes are checked only for a service name and binary mismatch;
            // the checks on the server process and its trust apply only to control pipes.
            if (kind != PipeKind.Control)
            {
                return true;
            }
            if (!(OperatingSystem.IsWindows() ? GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint serverPid) : ServerPipeIdentity.ServerProcessId(pipe.SafePipeHandle, out serverPid)))
            {
                client!.verifyFailure = "serverPidImage";
                return false;
            }
            var (created, image) = OperatingSystem.IsWindows() ? WindowsIdentityReader.KernelProcess(serverPid) : ServerPipeIdentity.KernelProcess(serverPid);
            // A creation time of zero or less means the server process could not be read, and
            // verification fails.
            if (created <= 0)
            {
                client!.verifyFailure = "serverProcess";
                return false;
            }
            if (!serviceTrust!.Verify(new ProcessFacts(serverPid, created, image, "", TokenFacts.Unread, true), PeerKind.Service, out string reason))
            {
                client!.verifyFailure = "serviceImageUntrusted:" + reason;
                return false;
            }
            serviceCreated ??= created;
            if (created != serviceCreated)
            {
                client!.verifyFailure = "serviceRestarted";
                return false;
            }
            return true;
        });

        try
        {
            await client.Handshake(role, published.InstallationId, attemptId, cancellation);
            return client;
        }
        catch (Exception exception)
        {
            // On any handshake failure the client is disposed, which frees the pipe and the gate
            // entry, and the error becomes a ChannelRefusedException with one reason token.
            await client.DisposeAsync();
            throw new ChannelRefusedException(exception switch
            {
                ChannelRefusedException refused => refused.Reason,
                OperationCanceledException => "handshakeTimeout",
                _ => "handshake:" + ClosedToken.Of(exception),
            });
        }
    }

    private async Task Handshake(ChannelRole role, Guid installation, Guid attempt, CancellationToken cancellation)
    {
        if (attempt == Guid.Empty)
        {
            throw new ChannelRefusedException("noAttempt");
        }
        // Verification happens before anything is written, so no request reaches a server whose
        // identity has not been checked.
        if (!verify())
        {
            throw new ChannelRefusedException(verifyFailure);
        }

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, deadline.Token);
        byte[] request = JsonSerializer.SerializeToUtf8Bytes(new HandshakeRequest(2, installation, attempt, role.ToString().ToLowerInvariant(), clientNonce), ChannelJson.Default.HandshakeRequest);
        await ChannelWire.WriteAsync(pipe, request, linked.Token);
        byte[] reply = await ChannelWire.ReadAsync(pipe, linked.Token);
        try
        {
            using JsonDocument document = ChannelWire.Parse(reply);
            JsonElement root = document.RootElement;
            // ChannelWire.Fields is given the exact set of reply fields this handshake expects.
            ChannelWire.Fields(root, new[] { "schemaVersion", "installationId", "attemptId", "role", "clientNonce", "serverNonce", "sessionId" });
            // The server is verified again after its reply, so a server that changed during the
            // exchange is refused.
            if (!verify())
            {
                throw new ChannelRefusedException(verifyFailure);
            }
            if (root.GetProperty("schemaVersion").GetInt32() != 2 || ChannelWire.Text(root, "role") != role.ToString().ToLowerInvariant() || ChannelWire.Nonce(root, "clientNonce") != clientNonce)
            {
                throw new ChannelRefusedException("handshakeReply");
            }
            if (ChannelWire.Id(root, "installationId") != installation)
            {
                throw new ChannelRefusedException("installationMismatch");
            }
            if (ChannelWire.Id(root, "attemptId") != attempt)
            {
                throw new ChannelRefusedException("attemptMismatch");
            }
            // The nonce and session id are stored only after every check has passed, so a failed
            // handshake leaves them at their defaults.
            serverNonce = ChannelWire.Nonce(root, "serverNonce");
            sessionId = ChannelWire.Id(root, "sessionId");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(reply);
        }
    }

    /// <summary>
    /// Takes ownership of payload and zeroes it on every exit. Any failure sets state 2 and
    /// disposes the client, so one error makes the connection unusable.
    /// </summary>
    public async Task<byte[]> SendAsync(string operation, byte[] payload, CancellationToken cancellation)
    {
        try
        {
            try
            {
                if (state > 1 || state == 1 && !ChannelPolicy.BoundOperation(operation))
                {
                    throw new ChannelRefusedException("sendState");
                }
                if (!verify())
                {
                    throw new ChannelRefusedException(verifyFailure);
                }
                // The state moves forward before the write, so a send that fails still uses up its
                // turn.
                state = operation == "hello" && state == 0 ? 1 : 2;

                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, deadline.Token);
                using JsonDocument document = ChannelWire.Parse(payload);
                // A fresh request id that the reply must echo; a reply for any other request id
                // fails with replyEnvelope.
                Guid requestId = Guid.NewGuid();
                byte[] request = JsonSerializer.SerializeToUtf8Bytes(new EnvelopeRequest(2, sessionId, clientNonce, serverNonce, requestId, operation, document.RootElement), ChannelJson.Default.EnvelopeRequest);
                try
                {
                    await ChannelWire.WriteAsync(pipe, request, linked.Token);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(request);
                }

                byte[] reply = await ChannelWire.ReadAsync(pipe, linked.Token);
                try
                {
                    using JsonDocument replyDocument = ChannelWire.Parse(reply);
                    JsonElement root = replyDocument.RootElement;
                    ChannelWire.Fields(root, new[] { "schemaVersion", "sessionId", "requestId", "outcome", "status" });
                    if (!verify())
                    {
                        throw new ChannelRefusedException(verifyFailure);
                    }
                    if (root.GetProperty("schemaVersion").GetInt32() != 2
                        || ChannelWire.Id(root, "sessionId") != sessionId
                        || ChannelWire.Id(root, "requestId") != requestId
                        || ChannelWire.Text(root, "outcome") is not ("ok" or "refused" or "unconfirmed"))
                    {
                        throw new ChannelRefusedException("replyEnvelope");
                    }
                    // The reply is returned without zeroing; the caller owns it from here and must
                    // zero it.
                    return reply;
                }
                catch
                {
                    // On any validation failure the reply is zeroed before the exception reaches
                    // the outer catch.
                    CryptographicOperations.ZeroMemory(reply);
                    throw;
                }
            }
            catch (Exception exception)
            {
                state = 2;
                await DisposeAsync();
                throw new ChannelRefusedException(exception switch
                {
                    ChannelRefusedException refused => refused.Reason,
                    OperationCanceledException => "replyTimeout",
                    _ => "send:" + ClosedToken.Of(exception),
                });
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// The handle is opened directly and wrapped in a stream that is asynchronous and already
    /// connected; the handle is disposed on each path where no stream takes it.
    /// </summary>
    private static NamedPipeClientStream Open(string name)
    {
        SafePipeHandle handle = CreateFileW(@"\\.\pipe\" + name, PipeAccess, 0u, IntPtr.Zero, OpenExisting, PipeFlags, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The last error is read before Dispose so that the cleanup call cannot overwrite it.
            int error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new ChannelRefusedException("open:" + error.ToString(CultureInfo.InvariantCulture));
        }
        try
        {
            return new NamedPipeClientStream(PipeDirection.InOut, true, true, handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Safe to call more than once. The deadline is cancelled before the pipe is disposed, and the
    /// gate entry is released in the finally even if disposing the pipe throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        state = 2;
        try
        {
            deadline.Cancel();
            await pipe.DisposeAsync();
            deadline.Dispose();
        }
        finally
        {
            gateEntry?.Dispose();
        }
    }
}

/// <summary>
/// ConnectService refuses a channel whose Name is empty or whose InstallationId is Guid.Empty.
/// </summary>
public readonly record struct PublishedChannel(string Name, Guid InstallationId);
