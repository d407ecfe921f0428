/*
 * Hosts the serving request handler behind HTTPS on one IPv4 address and port, building a fresh
 * Kestrel app whenever the binding changes. A one-slot semaphore serializes starts and stops, so
 * the app, Bound and Port change together. Each TLS handshake calls the certificate factory
 * through Options, so a replaced certificate reaches new connections without a restart.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// HTTPS over the serving pipeline. ALPN offers HTTP/2 first and HTTP/1.1 second.
/// </summary>
internal sealed class VenueTlsListener : IAsyncDisposable
{
	internal const int TablePort = 7443;

	/// <summary>
	/// Serializes StartAsync and StopAsync so a stop cannot interleave with an app that is still
	/// being built.
	/// </summary>
	private readonly SemaphoreSlim gate = new(1, 1);

	private readonly RequestDelegate handler;

	/// <summary>
	/// Invoked on every handshake rather than once, so each new connection picks up the current
	/// certificate context.
	/// </summary>
	private readonly Func<SslStreamCertificateContext> certificate;

	private WebApplication? app;

	internal IPAddress? Bound { get; private set; }

	internal int Port { get; private set; }

	internal bool Listening => this.app is not null;

	public VenueTlsListener(RequestDelegate handler, Func<SslStreamCertificateContext> certificate)
	{
		this.handler = handler;
		this.certificate = certificate;
	}

	/// <summary>
	/// Create the server authentication options for an accepted connection.
	/// Client certificates remain optional.
	/// </summary>
	internal static ValueTask<SslServerAuthenticationOptions> Options(Func<SslStreamCertificateContext> certificate)
	{
		// A null context fails only this handshake with an authentication error, rather than
		// falling back to another certificate.
		SslStreamCertificateContext context = certificate() ??
			throw new AuthenticationException("venue-certificate-unavailable");
		SslServerAuthenticationOptions options = new()
		{
			ServerCertificateContext = context,
			ClientCertificateRequired = false,
			ApplicationProtocols = [SslApplicationProtocol.Http2, SslApplicationProtocol.Http11]
		};
		return ValueTask.FromResult(options);
	}

	internal async Task<bool> StartAsync(IPAddress address, int port, CancellationToken cancellation)
	{
		await this.gate.WaitAsync(cancellation);
		try
		{
			// Same address with the same port, or with port 0, is a no-op returning false. For
			// example, when bound on port 7443, a request for 0 or 7443 returns false, while 8443
			// rebuilds the app.
			if (this.app is not null && address.Equals(this.Bound) &&
				(port == 0 || port == this.Port))
				return false;
			// Stops the old app before validating, so a rejected request still leaves nothing
			// listening.
			await this.StopCoreAsync();
			// Only IPv4 addresses and ports 0 to 65535 pass; port 0 asks the operating system for
			// a free port.
			if (address.AddressFamily != AddressFamily.InterNetwork || port < 0 || port > 65535)
				throw new VenueRuntimeRefusal();
			WebApplicationBuilder builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions
			{
				ApplicationName = typeof(VenueTlsListener).Assembly.GetName().Name
			});
			builder.Logging.ClearProviders();
			builder.WebHost.UseKestrel(k =>
			{
				ServingHostLimits.Configure(k);
				// Set after the shared limits so that any request body larger than zero bytes is
				// refused.
				k.Limits.MaxRequestBodySize = 0;
				k.Listen(address, port, l =>
				{
					l.Protocols = HttpProtocols.Http1AndHttp2;
					l.UseHttps(new TlsHandshakeCallbackOptions
					{
						OnConnection = _ => Options(this.certificate),
						HandshakeTimeout = TimeSpan.FromSeconds(10)
					});
				});
			});
			WebApplication next = builder.Build();
			next.Run(this.handler);
			// A failed start disposes the half-built app and rethrows, leaving the fields as the
			// earlier stop cleared them.
			try { await next.StartAsync(cancellation); }
			catch { await next.DisposeAsync(); throw; }
			this.app = next;
			this.Bound = address;
			// With port 0 the real port is read from the single bound URL; a URL ending in :51234
			// yields 51234.
			this.Port = port != 0
				? port
				: new Uri(next.Urls.Single()).Port;
			return true;
		}
		finally { this.gate.Release(); }
	}

	internal async Task StopAsync()
	{
		await this.gate.WaitAsync();
		try { await this.StopCoreAsync(); }
		finally { this.gate.Release(); }
	}

	private async Task StopCoreAsync()
	{
		// Fields are cleared before awaiting the stop, so a throwing stop still leaves the
		// listener reported as not listening.
		WebApplication? current = this.app;
		this.app = null;
		this.Bound = null;
		this.Port = 0;
		if (current is null) return;
		// An uncancellable stop lets shutdown finish, and disposal runs even if stopping throws.
		try { await current.StopAsync(CancellationToken.None); }
		finally { await current.DisposeAsync(); }
	}

	public async ValueTask DisposeAsync()
	{
		await this.StopAsync();
		// The semaphore is disposed only after StopAsync has released it.
		this.gate.Dispose();
	}
}
