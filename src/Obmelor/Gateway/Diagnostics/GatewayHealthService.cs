using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Obmelor.Gateway.Configuration;
using Obmelor.Gateway.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Obmelor.Gateway.Diagnostics;

/// <summary>
/// Local-only health, readiness and metrics surface.
///
/// <para>
/// It is deliberately separate from the relay ports. The relay ports carry opaque WireGuard
/// traffic that must not be protocol-sniffed; putting HTTP health on them would force that
/// classification. This listener binds loopback by default and never shares a port with agents.
/// </para>
///
/// <para>
/// <b>Readiness is not agent health.</b> Readiness here means only: the relay is listening and
/// can currently reach its configured upstream. The readiness response says so explicitly so an
/// operator is not misled into reading this as "the VPN is healthy".
/// </para>
/// </summary>
public sealed class GatewayHealthService : BackgroundService
{
    private readonly GatewayOptions _options;
    private readonly TcpRelayService _relay;
    private readonly GatewayMetrics _metrics;
    private readonly ILogger<GatewayHealthService> _logger;

    /// <summary>
    /// Written only by the probe loop and read by request handling; swapping a whole record
    /// reference keeps each read consistent. It starts as NotYetRun, so readiness reports 503 until
    /// the first probe finishes.
    /// </summary>
    private volatile UpstreamProbe _lastProbe = UpstreamProbe.NotYetRun;

    public GatewayHealthService(
        GatewayOptions options,
        TcpRelayService relay,
        GatewayMetrics metrics,
        ILogger<GatewayHealthService> logger)
    {
        _options = options;
        _relay = relay;
        _metrics = metrics;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var prefix = BuildPrefix(_options.HealthListenAddress, _options.HealthPort);
        using var listener = new HttpListener();
        try
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
        }
        catch (Exception ex)
        {
            // Observability must never take the data plane down with it. If the port is taken or
            // the address is wrong, the relay keeps running and the operator finds out here.
            _logger.LogError(
                ex,
                "Health endpoint could not bind {Prefix}; the relay continues without it",
                prefix);
            // The probe loop is never started on this path, so the readiness state simply stops
            // mattering. The host keeps running because this service returned normally.
            return;
        }

        _logger.LogInformation(
            "Health endpoint listening on {Prefix} (live, ready, metrics)", prefix);

        var probing = ProbeLoopAsync(stoppingToken);
        var serving = ServeLoopAsync(listener, stoppingToken);
        // Both loops end only through stoppingToken, so this completes at shutdown.
        await Task.WhenAll(probing, serving);
    }

    internal static string BuildPrefix(string address, int port)
    {
        string host;
        if (IPAddress.TryParse(address, out var ip))
        {
            if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            {
                host = "+";
            }
            else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                host = $"[{ip}]";
            }
            else
            {
                host = address;
            }
        }
        else
        {
            host = address;
        }
        return $"http://{host}:{port}/";
    }

    /// <summary>
    /// Probes before the first delay, so readiness can turn true without waiting a full interval.
    /// </summary>
    private async Task ProbeLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var probe = await ProbeUpstreamAsync(stoppingToken);
            _lastProbe = probe;

            try
            {
                await Task.Delay(
                    TimeSpan.FromSeconds(_options.UpstreamProbeIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A TCP connect only. This proves the relay can currently reach its configured upstream; it
    /// does not prove Obmelor is healthy and it does not prove any agent would authenticate.
    /// </summary>
    private async Task<UpstreamProbe> ProbeUpstreamAsync(CancellationToken stoppingToken)
    {
        // This is a fresh socket for each probe, disposed on return. The connection is opened and
        // dropped, and no bytes are sent.
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The linked source separates a connect timeout from shutdown. Both cancel the same
            // token, and the filter below tells them apart.
            timeout.CancelAfter(TimeSpan.FromSeconds(_options.ConnectTimeoutSeconds));
            await socket.ConnectAsync(_options.UpstreamHost, _options.UpstreamPort, timeout.Token);
            return new UpstreamProbe(Succeeded: true, CheckedAt: DateTime.UtcNow, Error: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
        {
            // Only the exception type name is exposed on the endpoint, not its message.
            return new UpstreamProbe(Succeeded: false, CheckedAt: DateTime.UtcNow, Error: ex.GetType().Name);
        }
        catch (OperationCanceledException)
        {
            // On shutdown the previous result is kept, so an interrupted probe never flips
            // readiness to failed.
            return _lastProbe;
        }
    }

    private async Task ServeLoopAsync(HttpListener listener, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // GetContextAsync takes no token. WaitAsync lets shutdown break out while an
                // accept is still pending.
                context = await listener.GetContextAsync().WaitAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception) when (!listener.IsListening)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Health endpoint accept failed");
                continue;
            }

            try
            {
                // Requests are answered inline, one at a time. A failing response is logged, and
                // the loop keeps serving.
                Respond(context);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Health endpoint failed to respond");
            }
        }

        listener.Close();
    }

    private void Respond(HttpListenerContext context)
    {
        // Trimming makes "/health/ready/" match "/health/ready". A bare "/" or a missing Url
        // becomes "" and gets the 404.
        var path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
        switch (path)
        {
            case "/health/live":
            case "/health":
                // Liveness is satisfied as soon as the process can answer at all.
                WriteJson(context, 200, new
                {
                    status = "live",
                    listening = _relay.BoundEndpoint is not null,
                });
                break;

            case "/health/ready":
                // Read once so every field below comes from the same probe.
                var probe = _lastProbe;
                // Ready needs both a bound relay and a successful last probe. A stale success
                // stays in effect until the next probe replaces it.
                var ready = _relay.BoundEndpoint is not null && probe.Succeeded;
                WriteJson(context, ready ? 200 : 503, new
                {
                    status = ready ? "ready" : "not-ready",
                    listening = _relay.BoundEndpoint is not null,
                    upstreamReachable = probe.Succeeded,
                    // UTC in the invariant "u" form, so the field reads the same under any culture.
                    upstreamCheckedAt = probe.CheckedAt?.ToString("u"),
                    upstreamError = probe.Error,
                    note = "A TCP connect does not prove Obmelor is healthy or that an agent " +
                           "would authenticate.",
                });
                break;

            case "/metrics":
                WriteText(context, 200,
                    _metrics.ToPrometheusText(_relay.InstanceId),
                    "text/plain; version=0.0.4");
                break;

            default:
                WriteJson(context, 404, new
                {
                    error = "not found",
                    endpoints = new[] { "/health/live", "/health/ready", "/metrics" },
                });
                break;
        }
    }

    private static void WriteJson(HttpListenerContext context, int status, object body)
    {
        WriteText(context, status,
            JsonSerializer.Serialize(body), "application/json");
    }

    private static void WriteText(HttpListenerContext context, int status, string body, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        // Close sends the response. The status and headers must be set before the body is written.
        context.Response.Close();
    }

    private sealed record UpstreamProbe(bool Succeeded, DateTime? CheckedAt, string? Error)
    {
        /// <summary>
        /// Succeeded is false and CheckedAt is null, so /health/ready shows a null
        /// upstreamCheckedAt before the first probe.
        /// </summary>
        public static readonly UpstreamProbe NotYetRun = new(false, null, "not yet probed");
    }
}
