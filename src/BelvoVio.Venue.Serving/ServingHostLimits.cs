/*
 * Sets fixed Kestrel header, connection, stream, buffer and timeout limits for the serving host
 * and turns off the Server response header.
 */
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace BelvoVio.Venue.Serving;

public static class ServingHostLimits
{
    public static void Configure(KestrelServerOptions options)
    {
        options.Limits.MaxRequestHeadersTotalSize = 64 * 1024;
        options.Limits.MaxConcurrentConnections = 256;
        // Zero forbids upgraded connections such as WebSockets.
        options.Limits.MaxConcurrentUpgradedConnections = 0;
        options.Limits.Http2.MaxStreamsPerConnection = 8;
        options.Limits.MaxResponseBufferSize = 64 * 1024;
        options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
        options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(30);
        options.AddServerHeader = false;
    }
}
