using System.Globalization;
using Microsoft.AspNetCore.Http;

namespace BelvoVio.Venue.Serving;

/// <summary>
/// The serving pipeline behind the venue's HTTPS listener: one GET route,
/// <c>/sales/{saleId}/{context}/{representationId}/{version}</c>, with the grant in
/// <c>Authorization: Bearer</c>. Refusals are plain statuses: 401 without a grant or with a stale
/// one, 403 when the authority denies, 404 off the route or for an item no longer held, 416 for a
/// range past the end, 503 when the authority, the clock, the keys or the store cannot answer.
/// </summary>
public sealed class ServingHandler
{
    /// <summary>Heartbeat error code of a read the authority could not decide.</summary>
    public const int AuthorityError = 2;

    /// <summary>Heartbeat error code of an admitted read the store could not deliver.</summary>
    public const int StoreError = 3;

    readonly IServingAuthority authority;
    readonly Func<ServingIdentity, long, long, CancellationToken, IAsyncEnumerable<byte[]>?> read;
    readonly Action<int> error;
    readonly ServingLimits limits = ServingLimits.Pilot;
    readonly SessionReadBudget budget;

    /// <summary>
    /// <paramref name="read"/> gives the decrypted bytes of a held item's range, or null when the
    /// store holds none for it; <paramref name="error"/> receives the heartbeat's serving error codes.
    /// </summary>
    public ServingHandler(IServingAuthority authority, Func<ServingIdentity, long, long, CancellationToken, IAsyncEnumerable<byte[]>?> read, Action<int> error)
    {
        this.authority = authority;
        this.read = read;
        this.error = error;
        budget = new SessionReadBudget(limits.MaximumReadsPerSession, limits.MaximumConcurrentReads);
    }

    public async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var cancellation = context.RequestAborted;
        if (!HttpMethods.IsGet(request.Method))
        {
            response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            response.Headers.Allow = "GET";
            return;
        }
        if ((request.Path.Value ?? "").Split('/') is not ["", "sales", var sale, var kind, var id, var version]
            || !int.TryParse(sale, NumberStyles.None, CultureInfo.InvariantCulture, out var saleId)
            || !Guid.TryParseExact(id, "D", out var representationId))
        {
            response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        string? authorization = request.Headers.Authorization;
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Length == 7)
        {
            Unauthorized(response);
            return;
        }
        var admission = await authority.AdmitAsync(new ServingIdentity(saleId, representationId, version, kind), authorization[7..], cancellation);
        if (admission.Failure is { } failure)
        {
            Refuse(response, failure);
            return;
        }
        var metadata = admission.Metadata!;
        // The local ETag is the quoted SHA-256 version, the same one the manifest carries.
        var etag = "\"sha256-" + metadata.Identity.Version + "\"";
        response.Headers.ETag = etag;
        response.Headers.AcceptRanges = "bytes";
        if (ServingConditions.NotModified(request.Headers.IfNoneMatch, etag))
        {
            response.StatusCode = StatusCodes.Status304NotModified;
            return;
        }
        var range = ServingConditions.Select(request.Headers.Range, request.Headers.IfRange, etag, metadata.Length);
        if (range.Unsatisfiable)
        {
            response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
            response.Headers.ContentRange = "bytes */" + metadata.Length.ToString(CultureInfo.InvariantCulture);
            return;
        }
        var session = admission.VerifiedSession ?? Guid.Empty;
        if (!budget.TryAcquire(session))
        {
            response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        try
        {
            if (read(metadata.Identity, range.Start, range.Count, cancellation) is not { } pieces)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            response.StatusCode = range.Partial ? StatusCodes.Status206PartialContent : StatusCodes.Status200OK;
            response.ContentType = metadata.Mime ?? "application/octet-stream";
            response.ContentLength = range.Count;
            if (range.Partial)
                response.Headers.ContentRange = string.Create(CultureInfo.InvariantCulture, $"bytes {range.Start}-{range.Start + range.Count - 1}/{metadata.Length}");
            // A read that outlasts the operation timeout is revalidated once per timeout, so a
            // revoked grant, a rotated key or a changed item ends it; the body is then cut short.
            var checkedAt = Environment.TickCount64;
            await foreach (var piece in pieces.WithCancellation(cancellation))
            {
                if (Environment.TickCount64 - checkedAt >= limits.OperationTimeout.TotalMilliseconds)
                {
                    if (await authority.RevalidateAsync(admission.Lease!, cancellation) is { } ended)
                    {
                        if (Status(ended) == StatusCodes.Status503ServiceUnavailable) error(AuthorityError);
                        context.Abort();
                        return;
                    }
                    checkedAt = Environment.TickCount64;
                }
                await response.Body.WriteAsync(piece, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (IOException) when (!cancellation.IsCancellationRequested)
        {
            // The store refused or failed the read: before the first byte that is a 503, after it
            // the response can only be cut short.
            error(StoreError);
            if (response.HasStarted) context.Abort();
            else
            {
                response.Clear();
                response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            }
        }
        finally { budget.Release(session); }
    }

    /// <summary>
    /// A stale grant must be renewed by the client, so it is a 401 like a missing one; a denial is
    /// final; everything else is the venue's own state, so the client may retry.
    /// </summary>
    static int Status(ServingFailure failure) => failure switch
    {
        ServingFailure.Denied => StatusCodes.Status403Forbidden,
        ServingFailure.GrantStale => StatusCodes.Status401Unauthorized,
        _ => StatusCodes.Status503ServiceUnavailable,
    };

    void Refuse(HttpResponse response, ServingFailure failure)
    {
        var status = Status(failure);
        if (status == StatusCodes.Status401Unauthorized)
            Unauthorized(response);
        else
            response.StatusCode = status;
        if (status == StatusCodes.Status503ServiceUnavailable)
            error(AuthorityError);
    }

    static void Unauthorized(HttpResponse response)
    {
        response.StatusCode = StatusCodes.Status401Unauthorized;
        response.Headers.WWWAuthenticate = "Bearer";
    }
}
