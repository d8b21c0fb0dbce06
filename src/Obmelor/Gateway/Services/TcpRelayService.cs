using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Obmelor.Gateway.Configuration;
using Obmelor.Gateway.Diagnostics;
using Microsoft.Extensions.Hosting;

namespace Obmelor.Gateway.Services;

/// <summary>
/// A transparent TCP relay: accept a downstream connection, hold it until
/// its first byte arrives, connect upstream, then copy both directions
/// until either side closes.
///
/// Holding the accept until the first byte keeps connections that never
/// send anything from occupying an upstream session.
///
/// The gateway never parses the stream: it relays every byte the
/// downstream sends, in order and unmodified.
/// </summary>
public sealed class TcpRelayService : BackgroundService
{
    private readonly GatewayOptions _options;
    private readonly GatewayMetrics _metrics;
    private readonly ILogger<TcpRelayService> _logger;
    private readonly string _instanceId = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Counts open connections per source address. An entry is removed once its count falls back to
    /// zero.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, int> _perIp = new();

    private Socket? _listener;
    private SemaphoreSlim? _capacity;
    private int _activeConnections;
    private long _nextConnectionId;

    public TcpRelayService(GatewayOptions options, GatewayMetrics metrics, ILogger<TcpRelayService> logger)
    {
        _options = options;
        _metrics = metrics;
        _logger = logger;
    }

    /// <summary>Connections currently open, for readiness reporting.</summary>
    public int ActiveConnections => Volatile.Read(ref _activeConnections);

    /// <summary>Identifies this process instance in its log output.</summary>
    public string InstanceId => _instanceId;

    /// <summary>The listening endpoint once started; port 0 resolves here.</summary>
    public IPEndPoint? BoundEndpoint { get; private set; }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        var errors = _options.Validate();
        if (errors.Count > 0)
        {
            throw new OptionsValidationException(errors);
        }

        // Current count equals free slots. Setting the maximum to MaxConnections makes a surplus
        // Release throw instead of silently raising capacity.
        _capacity = new SemaphoreSlim(_options.MaxConnections, _options.MaxConnections);

        // ListenAddress must be a literal IP, not a host name. Validate runs first.
        var endpoint = new IPEndPoint(IPAddress.Parse(_options.ListenAddress), _options.ListenPort);
        _listener = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        _listener.Bind(endpoint);
        _listener.Listen(backlog: 512);
        // When ListenPort is 0, the port the OS assigned is read back here.
        BoundEndpoint = (IPEndPoint)_listener.LocalEndPoint!;

        _logger.LogInformation(
            "Gateway {InstanceId} listening on {Endpoint}, forwarding to {UpstreamHost}:{UpstreamPort} (max {MaxConnections} connections)",
            _instanceId, BoundEndpoint, _options.UpstreamHost, _options.UpstreamPort,
            _options.MaxConnections);

        // ExecuteAsync dereferences _listener and _capacity, so both must exist before the base
        // starts it.
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = _listener!;
        var capacity = _capacity!;
        var connections = new ConnectionTracker();

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Socket downstream;
                try
                {
                    downstream = await listener.AcceptAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // StopAsync closing the listener surfaces here and ends the loop like
                    // cancellation.
                    return;
                }
                catch (SocketException ex)
                {
                    // A client resetting between connect and accept is routine.
                    _logger.LogWarning(ex, "Gateway {InstanceId}: accept failed", _instanceId);
                    continue;
                }

                // Shed load at the door rather than queueing it: an accepted
                // connection held in a queue ties up an ephemeral port and a
                // file descriptor while the upstream behind us is already the
                // bottleneck. Established connections are never evicted to
                // admit new ones.
                if (!await capacity.WaitAsync(0, CancellationToken.None))
                {
                    _metrics.RejectedAtCapacity();
                    _logger.LogWarning(
                        "Gateway {InstanceId}: rejected a connection at capacity ({MaxConnections}); established sessions are unaffected",
                        _instanceId, _options.MaxConnections);
                    Close(downstream);
                    continue;
                }

                // Connections without an IPEndPoint all share the IPAddress.None bucket.
                var source = (downstream.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
                // The count is incremented before the check. With a cap of 4, the fifth connection
                // sees 5, is rejected, and its increment is undone.
                var perIp = _perIp.AddOrUpdate(source, 1, (_, n) => n + 1);
                if (perIp > _options.MaxConnectionsPerIp)
                {
                    // Both the per-IP count and the global slot are held at this point, and each
                    // must be returned.
                    ReleaseSource(source);
                    capacity.Release();
                    _metrics.RejectedAtCapacity();
                    _logger.LogWarning(
                        "Gateway {InstanceId}: rejected a connection over the per-IP cap ({MaxConnectionsPerIp})",
                        _instanceId, _options.MaxConnectionsPerIp);
                    Close(downstream);
                    continue;
                }

                _metrics.ConnectionAccepted();
                var connectionId = Interlocked.Increment(ref _nextConnectionId);
                // From here RunConnectionAsync owns the socket, the slot and the per-IP count, and
                // its finally returns all three. It is not awaited, so accepting continues.
                connections.Track(RunConnectionAsync(downstream, source, connectionId, capacity, stoppingToken));
            }
        }
        finally
        {
            try
            {
                // The listener closes before draining so nothing new is accepted meanwhile.
                listener.Close();
            }
            catch (Exception)
            {
            }

            // stoppingToken is already cancelled, so relays are ending. The drain waits up to
            // DrainTimeoutSeconds for their cleanup to run.
            await connections.DrainAsync(
                TimeSpan.FromSeconds(_options.DrainTimeoutSeconds), _logger, _instanceId);
        }
    }

    private async Task RunConnectionAsync(
        Socket downstream, IPAddress source, long connectionId, SemaphoreSlim capacity, CancellationToken stoppingToken)
    {
        Socket? upstream = null;
        var abnormal = false;
        try
        {
            // Incremented inside the try so the finally's decrement always pairs with it.
            Interlocked.Increment(ref _activeConnections);
            _metrics.ConnectionOpened();

            if (!await FirstByteArrivesAsync(downstream, stoppingToken))
            {
                abnormal = true;
                return; // nothing arrived within the window: not worth an upstream session
            }

            upstream = await ConnectUpstreamAsync(connectionId, stoppingToken);
            if (upstream is null)
            {
                abnormal = true;
                return;
            }

            var clean = await RelayConnection.RunAsync(
                downstream,
                upstream,
                _options.CopyBufferBytes,
                TimeSpan.FromSeconds(_options.HalfCloseGraceSeconds),
                _metrics,
                _logger,
                _instanceId,
                connectionId,
                stoppingToken);
            abnormal = !clean;
        }
        catch (Exception ex)
        {
            abnormal = true;
            _logger.LogWarning(ex, "Gateway {InstanceId} connection {ConnectionId}: ended abnormally",
                _instanceId, connectionId);
        }
        finally
        {
            // Sockets close before the slot and per-IP count are released, so a newly admitted
            // connection never coexists with these still open.
            Close(downstream);
            if (upstream is not null)
            {
                Close(upstream);
            }

            _metrics.ConnectionClosed(abnormal);
            ReleaseSource(source);
            capacity.Release();
            Interlocked.Decrement(ref _activeConnections);
        }
    }

    /// <summary>
    /// Waits, bounded, for the first byte without consuming it, so the relay
    /// still forwards the first message byte-for-byte. A connection that
    /// never sends anything would otherwise occupy an upstream session
    /// indefinitely for nothing.
    /// </summary>
    private async Task<bool> FirstByteArrivesAsync(Socket downstream, CancellationToken stoppingToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(_options.FirstByteTimeoutSeconds));
        try
        {
            var peek = new byte[1];
            // Peek leaves the byte queued for the relay. A result of 0 means the downstream closed
            // before sending anything.
            var read = await downstream.ReceiveAsync(peek, SocketFlags.Peek, timeout.Token);
            return read > 0;
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException)
        {
            return false;
        }
    }

    private void ReleaseSource(IPAddress source)
    {
        // A missing entry is added as 0 and then removed. TryRemove with a pair removes only while
        // the value is still 0, so an accept that increments the count in between keeps its entry.
        if (_perIp.AddOrUpdate(source, 0, (_, n) => n - 1) <= 0)
        {
            _perIp.TryRemove(new KeyValuePair<IPAddress, int>(source, 0));
        }
    }

    private async Task<Socket?> ConnectUpstreamAsync(long connectionId, CancellationToken stoppingToken)
    {
        // Without an address family this is a dual-mode socket where IPv6 is available, so the
        // upstream host may resolve to IPv4 or IPv6.
        var upstream = new Socket(SocketType.Stream, ProtocolType.Tcp);
        var started = Stopwatch.StartNew();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(_options.ConnectTimeoutSeconds));
            await upstream.ConnectAsync(_options.UpstreamHost, _options.UpstreamPort, timeout.Token);
            // Elapsed time includes name resolution.
            _metrics.UpstreamConnected(started.Elapsed);
            return upstream;
        }
        catch (Exception ex)
        {
            _metrics.UpstreamConnectFailed();
            _logger.LogWarning(ex, "Gateway {InstanceId} connection {ConnectionId}: upstream {UpstreamHost}:{UpstreamPort} unreachable",
                _instanceId, connectionId, _options.UpstreamHost, _options.UpstreamPort);
            Close(upstream);
            // The failed socket is already disposed, and null tells the caller there is nothing to
            // close.
            return null;
        }
    }

    private static void Close(Socket socket)
    {
        try
        {
            // Shutdown on an unconnected socket throws, and a reset peer can throw regardless.
            // Dispose runs either way.
            if (socket.Connected)
            {
                socket.Shutdown(SocketShutdown.Both);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            socket.Dispose();
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        // This is harmless if ExecuteAsync's finally has already closed the listener.
        _listener?.Close();
    }

    public override void Dispose()
    {
        _listener?.Dispose();
        _capacity?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// The set of in-flight relays, swept on every accept so the list does
    /// not grow with the number of connections served since start.
    /// </summary>
    private sealed class ConnectionTracker
    {
        private readonly object _gate = new();
        private readonly List<Task> _tasks = [];

        public void Track(Task task)
        {
            lock (_gate)
            {
                _tasks.RemoveAll(t => t.IsCompleted);
                _tasks.Add(task);
            }
        }

        public async Task DrainAsync(TimeSpan timeout, ILogger logger, string instanceId)
        {
            Task[] pending;
            lock (_gate)
            {
                // This is a snapshot of unfinished relays, taken under the lock.
                pending = [.. _tasks.Where(t => !t.IsCompleted)];
            }

            if (pending.Length == 0)
            {
                return;
            }

            logger.LogInformation("Gateway {InstanceId}: draining {Count} connection(s) for up to {Timeout}",
                instanceId, pending.Length, timeout);
            var all = Task.WhenAll(pending);
            // The delay is not cancellable. After it expires, the remaining relays are no longer
            // awaited and shutdown proceeds.
            if (await Task.WhenAny(all, Task.Delay(timeout)) != all)
            {
                logger.LogWarning("Gateway {InstanceId}: drain timed out; {Count} connection(s) cut",
                    instanceId, pending.Count(t => !t.IsCompleted));
            }

            // Relay tasks complete without throwing (RunConnectionAsync
            // catches every fault); observe the WhenAll anyway so an
            // exception can never escape as an unobserved task.
            _ = all.ContinueWith(t => t.Exception, TaskScheduler.Default);
        }
    }
}

/// <summary>
/// Raised when the configuration is unsafe to run under, so startup fails
/// loudly with one error per problem instead of half-starting.
/// </summary>
public class OptionsValidationException : Exception
{
    public OptionsValidationException(IReadOnlyList<string> errors)
        : base("Gateway configuration is invalid:" + Environment.NewLine +
               string.Join(Environment.NewLine, errors.Select(e => "  - " + e)))
    {
        // The message carries one error per line, so logging the message alone shows them all.
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}
