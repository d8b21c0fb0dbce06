/*
 * End-to-end relay tests over loopback. Each test runs a TestGateway, connects raw sockets to its
 * listen port and plays the upstream by accepting on the fixture's listener. They cover two-way
 * relaying across a half-close, refusal of invalid options, shutdown, the connection limits, the
 * first-byte timeout and an unreachable upstream. Counters that the gateway updates after sockets
 * close are polled, not read once.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Obmelor.Gateway.Services;
using static Obmelor.Gateway.Tests.TestGateway;

namespace Obmelor.Gateway.Tests;

public class RelayTests
{
    [Fact]
    public async Task Relays_both_ways_across_a_half_close_and_counts_it()
    {
        await using var gateway = new TestGateway();
        await gateway.StartAsync();

        using var client = await gateway.ConnectAsync();
        await client.SendAsync("hello"u8.ToArray());
        // The half-close gives the gateway end-of-stream from the client while the reverse
        // direction stays open.
        client.Shutdown(SocketShutdown.Send);

        // Accepting after sending matches the silent-client test, where no upstream connect
        // happens until data arrives.
        using var server = await gateway.AcceptUpstreamAsync();
        // ReadToEndAsync returns only when the gateway passes the client's half-close on as
        // end-of-stream.
        Assert.Equal("hello", Encoding.ASCII.GetString(await ReadToEndAsync(server)));
        await server.SendAsync("answer"u8.ToArray());
        server.Shutdown(SocketShutdown.Send);

        Assert.Equal("answer", Encoding.ASCII.GetString(await ReadToEndAsync(client)));
        await WaitUntilAsync(() => gateway.Metrics.Snapshot().CleanCloses == 1);
        var snapshot = gateway.Metrics.Snapshot();
        // Five bytes of "hello" went upstream and six of "answer" came back, with no abnormal
        // close.
        Assert.Equal((5, 6, 0), (snapshot.BytesToUpstream, snapshot.BytesToDownstream, snapshot.AbnormalCloses));
    }

    [Fact]
    public async Task Invalid_configuration_refuses_to_start_with_every_error_and_binds_nothing()
    {
        await using var gateway = new TestGateway(o =>
        {
            o.UpstreamHost = "";
            o.CopyBufferBytes = 0;
        });

        // Both errors are expected in the one exception (empty host and zero buffer), not just the
        // first one found.
        var ex = await Assert.ThrowsAsync<OptionsValidationException>(gateway.StartAsync);

        Assert.Equal(2, ex.Errors.Count);
        Assert.Null(gateway.Relay.BoundEndpoint);
        // This bind succeeds only if the gateway never took the listen port; TcpListener.Start
        // throws SocketException otherwise.
        var listenPort = new TcpListener(IPAddress.Loopback, gateway.Options.ListenPort);
        listenPort.Start();
        listenPort.Stop();
    }

    [Fact]
    public async Task Stopping_closes_open_connections_and_the_listener()
    {
        await using var gateway = new TestGateway();
        await gateway.StartAsync();
        using var client = await gateway.ConnectAsync();
        await client.SendAsync("x"u8.ToArray());
        using var server = await gateway.AcceptUpstreamAsync();

        // Stop must finish within Bound even while a relayed connection is still open.
        await gateway.Relay.StopAsync(CancellationToken.None).WaitAsync(Bound);

        await AssertClosedAsync(client);
        // Once the listener is closed, a new connect is refused.
        await Assert.ThrowsAsync<SocketException>(gateway.ConnectAsync);
    }

    [Theory]
    [InlineData(1, 50)]
    [InlineData(50, 1)]
    public async Task A_connection_over_a_limit_is_closed_while_established_ones_keep_relaying(
        int maxConnections, int maxConnectionsPerIp)
    {
        await using var gateway = new TestGateway(o =>
        {
            o.MaxConnections = maxConnections;
            o.MaxConnectionsPerIp = maxConnectionsPerIp;
        });
        await gateway.StartAsync();
        using var established = await gateway.ConnectAsync();
        // Data makes the gateway open the upstream side, so the first connection is fully
        // established before the second arrives.
        await established.SendAsync("a"u8.ToArray());
        using var server = await gateway.AcceptUpstreamAsync();

        using var rejected = await gateway.ConnectAsync();
        await AssertClosedAsync(rejected);

        Assert.Equal(1, gateway.Metrics.Snapshot().RejectedAtCapacity);
        await server.SendAsync("b"u8.ToArray());
        var buffer = new byte[1];
        // The rejection must not disturb the first pair: one byte sent by the upstream still
        // reaches the client.
        Assert.Equal(1, await established.ReceiveAsync(buffer).WaitAsync(Bound));
        Assert.Equal((byte)'b', buffer[0]);
    }

    [Fact]
    public async Task A_silent_client_is_closed_without_an_upstream_connect()
    {
        // The client stays silent past the one-second first-byte timeout.
        await using var gateway = new TestGateway(o => o.FirstByteTimeoutSeconds = 1);
        await gateway.StartAsync();
        using var client = await gateway.ConnectAsync();

        await AssertClosedAsync(client);

        // Pending is false when no connect is queued on the upstream listener, so the gateway
        // never dialled it.
        Assert.False(gateway.Upstream.Pending());
        Assert.Equal(0, gateway.Metrics.Snapshot().UpstreamConnects);
    }

    [Fact]
    public async Task An_unreachable_upstream_closes_the_client_and_counts_the_failure()
    {
        await using var gateway = new TestGateway();
        gateway.Upstream.Stop();
        await gateway.StartAsync();
        using var client = await gateway.ConnectAsync();
        await client.SendAsync("x"u8.ToArray());

        await AssertClosedAsync(client);

        // AbnormalCloses is polled because it can be counted after the client sees its socket
        // close.
        await WaitUntilAsync(() => gateway.Metrics.Snapshot().AbnormalCloses == 1);
        Assert.Equal(1, gateway.Metrics.Snapshot().UpstreamConnectFailures);
    }
}
