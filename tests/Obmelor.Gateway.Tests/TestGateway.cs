/*
 * Shared fixture used with `using static` by the test classes for Bound and the helpers. The
 * constructor starts the upstream listener first, so its port can go into the options, and runs
 * the configure hook before the relay is built, so a test can override or break any option.
 * Nothing listens on the gateway port until StartAsync, and the health service exists only after
 * StartHealthAsync. DisposeAsync tears down health, then the relay, then the upstream.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Obmelor.Gateway.Configuration;
using Obmelor.Gateway.Diagnostics;
using Obmelor.Gateway.Services;

namespace Obmelor.Gateway.Tests;

/// <summary>
/// The relay and health services joined as Program joins them, on loopback ports picked free,
/// with a test-owned listener as the upstream. Every wait is bounded so a broken job fails.
/// </summary>
internal sealed class TestGateway : IAsyncDisposable
{
    /// <summary>
    /// A wait longer than this fails the test rather than letting it hang.
    /// </summary>
    public static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    private GatewayHealthService? _health;

    public TestGateway(Action<GatewayOptions>? configure = null)
    {
        // Port 0 gives an ephemeral port, which LocalEndpoint reports only after Start.
        Upstream.Start();
        Options = new GatewayOptions
        {
            ListenAddress = "127.0.0.1",
            ListenPort = FreePort(),
            UpstreamHost = "127.0.0.1",
            UpstreamPort = ((IPEndPoint)Upstream.LocalEndpoint).Port,
            HealthPort = FreePort(),
        };
        configure?.Invoke(Options);
        // The relay shares the Metrics instance that the tests read.
        Relay = new TcpRelayService(Options, Metrics, NullLogger<TcpRelayService>.Instance);
    }

    public TcpListener Upstream { get; } = new(IPAddress.Loopback, 0);
    public GatewayOptions Options { get; }
    public GatewayMetrics Metrics { get; } = new();
    public TcpRelayService Relay { get; }

    public Task StartAsync() => Relay.StartAsync(CancellationToken.None);

    public async Task<HttpClient> StartHealthAsync()
    {
        _health = new GatewayHealthService(Options, Relay, Metrics, NullLogger<GatewayHealthService>.Instance);
        await _health.StartAsync(CancellationToken.None);
        // ExecuteAsync binds the HTTP listener in the background, so wait until it accepts.
        await WaitUntilAsync(() =>
        {
            try
            {
                // A completed connect means the listener is accepting; a refusal throws and
                // WaitUntilAsync tries again. The probe is closed straight away.
                using var probe = new TcpClient("127.0.0.1", Options.HealthPort);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
        // The caller owns the HttpClient; its timeout is Bound as well.
        return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Options.HealthPort}/"), Timeout = Bound };
    }

    public async Task<Socket> ConnectAsync()
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        // A refused connect surfaces as SocketException, which the stop test expects.
        await socket.ConnectAsync(IPAddress.Loopback, Options.ListenPort).WaitAsync(Bound);
        return socket;
    }

    public async Task<Socket> AcceptUpstreamAsync() => await Upstream.AcceptSocketAsync().WaitAsync(Bound);

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopping frees the port, so the gateway or health service can bind it later.
        probe.Stop();
        return port;
    }

    public static async Task<byte[]> ReadToEndAsync(Socket socket)
    {
        var received = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        // A return of 0 means the peer shut down sending. Every receive is bounded, so a peer that
        // never closes makes the loop throw TimeoutException.
        while ((read = await socket.ReceiveAsync(buffer).WaitAsync(Bound)) > 0)
        {
            received.Write(buffer, 0, read);
        }
        return received.ToArray();
    }

    /// <summary>The gateway closed the socket without relaying anything; a reset counts as a close.</summary>
    public static async Task AssertClosedAsync(Socket socket)
    {
        try
        {
            // A socket still open times out here and fails the test, since only SocketException is
            // caught below.
            Assert.Empty(await ReadToEndAsync(socket));
        }
        catch (SocketException)
        {
        }
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Bound;
        // The condition is checked before any delay, so one already true returns at once.
        // Otherwise it is rechecked every 20 ms, and any exception from it propagates.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Health goes first, the reverse of start order; it is null when the test never called
        // StartHealthAsync.
        if (_health is not null)
        {
            await _health.StopAsync(CancellationToken.None).WaitAsync(Bound);
            _health.Dispose();
        }
        // The relay is stopped even when StartAsync was never called or threw.
        await Relay.StopAsync(CancellationToken.None).WaitAsync(Bound);
        Relay.Dispose();
        Upstream.Stop();
    }
}
