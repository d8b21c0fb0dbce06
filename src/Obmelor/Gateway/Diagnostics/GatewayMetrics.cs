/*
 * Keeps lock-free counters for relay connection events and byte totals, and renders them as
 * Prometheus text. Callers report each event through its own method. Snapshot copies every field
 * into an immutable GatewaySnapshot, and ToPrometheusText formats one snapshot per scrape, so all
 * lines of one response come from the same reads. Each field is read separately, so a snapshot
 * taken under traffic can mix values from slightly different moments. ConnectionOpened and
 * ConnectionClosed must be called in pairs, because the active gauge is only their running
 * balance.
 */
using System.Globalization;
using System.Text;

namespace Obmelor.Gateway.Diagnostics;

/// <summary>
/// Thread-safe counters for the relay hot path. All updates use <see cref="Interlocked"/>; reads
/// are snapshots and do not lock.
/// </summary>
/// <remarks>
/// These describe the gateway <b>process</b>, not the Obmelor fleet. In particular, the relay has
/// no way to know — and does not claim to know — how many agents (nodes) are connected/online; it
/// sees TCP connections, not WireGuard peers.
/// </remarks>
public sealed class GatewayMetrics
{
    private long _accepted;
    private long _rejectedAtCapacity;
    private long _upstreamConnectFailures;
    private long _upstreamConnects;
    /// <summary>
    /// Sum of whole milliseconds across all successful connects. Snapshot divides it by
    /// _upstreamConnects, so connects of 10, 20 and 45 ms give a total of 75 and an average of 25.
    /// </summary>
    private long _upstreamConnectMillisTotal;
    private long _abnormalCloses;
    private long _cleanCloses;
    private long _bytesToUpstream;
    private long _bytesToDownstream;
    /// <summary>
    /// Unlike the other counters this is an int, so Snapshot reads it with Volatile.Read rather
    /// than Interlocked.Read.
    /// </summary>
    private int _active;

    /// <summary>A downstream connection was accepted and admitted.</summary>
    public void ConnectionAccepted() => Interlocked.Increment(ref _accepted);

    /// <summary>A downstream connection was closed immediately because a limit was reached.</summary>
    public void RejectedAtCapacity() => Interlocked.Increment(ref _rejectedAtCapacity);

    public void UpstreamConnectFailed() => Interlocked.Increment(ref _upstreamConnectFailures);

    public void UpstreamConnected(TimeSpan elapsed)
    {
        Interlocked.Increment(ref _upstreamConnects);
        // The cast truncates, so a 12.9 ms connect adds 12 to the total.
        Interlocked.Add(ref _upstreamConnectMillisTotal, (long)elapsed.TotalMilliseconds);
    }

    public void ConnectionOpened() => Interlocked.Increment(ref _active);

    /// <param name="abnormal">True when the close was a transport fault; false for a clean close.</param>
    public void ConnectionClosed(bool abnormal)
    {
        // The gauge drops on every close, clean or not. A close without a matching
        // ConnectionOpened would push it below zero.
        Interlocked.Decrement(ref _active);
        if (abnormal)
        {
            Interlocked.Increment(ref _abnormalCloses);
        }
        else
        {
            Interlocked.Increment(ref _cleanCloses);
        }
    }

    /// <summary>
    /// Both byte totals add whatever count the caller passes. Nothing here checks its sign.
    /// </summary>
    public void BytesRelayedToUpstream(long count) => Interlocked.Add(ref _bytesToUpstream, count);
    public void BytesRelayedToDownstream(long count) => Interlocked.Add(ref _bytesToDownstream, count);

    public GatewaySnapshot Snapshot()
    {
        // The count is read once and used for both the zero check and the divisor. With no
        // connects yet, the average reports 0 instead of dividing by zero.
        var connects = Interlocked.Read(ref _upstreamConnects);
        return new GatewaySnapshot
        {
            ActiveConnections = Volatile.Read(ref _active),
            Accepted = Interlocked.Read(ref _accepted),
            RejectedAtCapacity = Interlocked.Read(ref _rejectedAtCapacity),
            UpstreamConnectFailures = Interlocked.Read(ref _upstreamConnectFailures),
            UpstreamConnects = connects,
            AverageUpstreamConnectMillis = connects == 0
                ? 0
                : (double)Interlocked.Read(ref _upstreamConnectMillisTotal) / connects,
            AbnormalCloses = Interlocked.Read(ref _abnormalCloses),
            CleanCloses = Interlocked.Read(ref _cleanCloses),
            BytesToUpstream = Interlocked.Read(ref _bytesToUpstream),
            BytesToDownstream = Interlocked.Read(ref _bytesToDownstream),
        };
    }

    /// <summary>Plain Prometheus text exposition. No client library, so the dependency tree stays minimal.</summary>
    public string ToPrometheusText(string instanceId)
    {
        var snapshot = Snapshot();
        var text = new StringBuilder();

        // Writes the HELP, TYPE and sample lines for one metric, each labelled with instanceId.
        // G17 with the invariant culture always prints a dot as the decimal separator, so an
        // average of 25.5 appears as 25.5 under any locale.
        void Metric(string name, string help, string type, double value)
        {
            text.Append("# HELP ").Append(name).Append(' ').AppendLine(help);
            text.Append("# TYPE ").Append(name).Append(' ').AppendLine(type);
            text.Append(name)
                .Append("{instance=\"").Append(instanceId).Append("\"} ")
                .AppendLine(value.ToString("G17", CultureInfo.InvariantCulture));
        }

        // Integer counters are widened to double to share the one formatter. A whole value such as
        // 1000 prints as 1000, without a decimal part.
        Metric("obmelor_gateway_active_connections", "Established relay connections (sockets, not agents).",
            "gauge", snapshot.ActiveConnections);
        Metric("obmelor_gateway_accepted_total", "Downstream connections accepted.",
            "counter", snapshot.Accepted);
        Metric("obmelor_gateway_rejected_at_capacity_total",
            "Downstream connections closed immediately because MaxConnections or MaxConnectionsPerIp was reached.",
            "counter", snapshot.RejectedAtCapacity);
        Metric("obmelor_gateway_upstream_connect_failures_total",
            "Attempts to reach the configured upstream that failed or timed out.",
            "counter", snapshot.UpstreamConnectFailures);
        Metric("obmelor_gateway_upstream_connects_total", "Upstream connections successfully established.",
            "counter", snapshot.UpstreamConnects);
        // Declared a gauge rather than a counter, because a mean can fall as faster connects are
        // added.
        Metric("obmelor_gateway_upstream_connect_milliseconds_avg",
            "Mean time to establish an upstream connection since start.",
            "gauge", snapshot.AverageUpstreamConnectMillis);
        Metric("obmelor_gateway_abnormal_closes_total",
            "Relay connections that ended on a transport fault rather than a clean close.",
            "counter", snapshot.AbnormalCloses);
        Metric("obmelor_gateway_clean_closes_total", "Relay connections that ended cleanly.",
            "counter", snapshot.CleanCloses);
        Metric("obmelor_gateway_bytes_to_upstream_total", "Ciphertext bytes relayed from agents to Obmelor.",
            "counter", snapshot.BytesToUpstream);
        Metric("obmelor_gateway_bytes_to_downstream_total", "Ciphertext bytes relayed from Obmelor to agents.",
            "counter", snapshot.BytesToDownstream);

        // The result is the whole exposition body. The health endpoint serves it as text/plain
        // version 0.0.4.
        return text.ToString();
    }
}

/// <summary>Point-in-time copy of the gateway's counters.</summary>
public sealed record GatewaySnapshot
{
    /// <summary>
    /// Same int type as the _active field it copies, while every other count is a long.
    /// </summary>
    public int ActiveConnections { get; init; }
    public long Accepted { get; init; }
    public long RejectedAtCapacity { get; init; }
    public long UpstreamConnectFailures { get; init; }
    public long UpstreamConnects { get; init; }
    public double AverageUpstreamConnectMillis { get; init; }
    public long AbnormalCloses { get; init; }
    public long CleanCloses { get; init; }
    public long BytesToUpstream { get; init; }
    public long BytesToDownstream { get; init; }
}
