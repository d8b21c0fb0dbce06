using System.Net;

namespace Obmelor.Gateway.Configuration;

/// <summary>
/// Configuration for the Obmelor gateway.
///
/// <para>
/// <b>What this gateway does and does NOT see.</b> Agent traffic is WireGuard, which is itself
/// end-to-end authenticated: every packet carries a message type and a receiver index, and
/// before any of it is processed its MAC1 field is verified against a key derived from the
/// recipient's <i>public</i> key. An unauthenticated packet is dropped with no response.
/// </para>
///
/// <para>
/// Consequently this gateway holds <b>no</b> WireGuard private keys, no node secrets and no
/// control-plane secrets, and it must never be given any. The TCP pre-header it forwards exists
/// only for its own rate-limit attribution and is not node identity. Treating it as an
/// authentication boundary would be wrong because this process is explicitly disposable.
/// </para>
/// </summary>
public class GatewayOptions
{
    public const string SectionName = "Gateway";

    /// <summary>
    /// There is no default, so 0 fails ValidatePort unless this is configured. UpstreamPort is the
    /// same.
    /// </summary>
    public int ListenPort { get; set; }

    /// <summary>
    /// Maximum size, in bytes, of a single copy buffer.
    ///
    /// Two buffers are held per connection — one per relay direction — so this value multiplied
    /// by the connection ceiling is a floor on memory use, independent of how many bytes are
    /// actually in flight. Left unbounded, an accidental negative or an unexpectedly large value
    /// becomes a crash far from the cause.
    /// </summary>
    internal const int MaxCopyBufferBytes = 1024 * 1024;

    /// <summary>
    /// Port of the single upstream destination this gateway forwards to.
    ///
    /// The upstream must not be derived from a customer-supplied DNS override at runtime, because
    /// that override may point the Obmelor hostname at this very gateway. Resolving it again here
    /// would forward the connection straight back to itself.
    /// </summary>
    public int UpstreamPort { get; set; }

    /// <summary>
    /// Validates the options and returns every problem found.
    ///
    /// Startup fails on any result rather than binding a port with half a configuration: a gateway
    /// that listens where it should not, or forwards to the wrong place, fails silently and looks
    /// like an agent outage.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Every check runs and all errors are returned together, so one startup shows the operator
        // every problem.
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(ListenAddress))
        {
            errors.Add("ListenAddress is required. Set it to the interface agents reach this " +
                       "gateway on (a LAN or Tailscale address), not a wildcard.");
        }
        else if (!IPAddress.TryParse(ListenAddress, out _))
        {
            errors.Add($"ListenAddress '{ListenAddress}' is not an IP address. Use a literal " +
                       "address so the bound interface is unambiguous.");
        }

        // Only presence is checked. A DNS name is accepted and can only be judged at connect time.
        if (string.IsNullOrWhiteSpace(UpstreamHost))
        {
            errors.Add("UpstreamHost is required: the single upstream destination this gateway " +
                       "forwards to. It must NOT resolve through any customer DNS override that " +
                       "points the Obmelor hostname at this gateway.");
        }

        ValidatePort(ListenPort, nameof(ListenPort), errors);
        ValidatePort(UpstreamPort, nameof(UpstreamPort), errors);

        ValidatePositive(MaxConnections, nameof(MaxConnections), errors);
        ValidatePositive(MaxConnectionsPerIp, nameof(MaxConnectionsPerIp), errors);
        ValidatePositive(FirstByteTimeoutSeconds, nameof(FirstByteTimeoutSeconds), errors);
        ValidatePositive(HalfCloseGraceSeconds, nameof(HalfCloseGraceSeconds), errors);
        ValidatePositive(ConnectTimeoutSeconds, nameof(ConnectTimeoutSeconds), errors);

        // Zero is allowed here, unlike the other timeouts, which must be positive.
        if (DrainTimeoutSeconds < 0)
        {
            errors.Add($"{nameof(DrainTimeoutSeconds)} must be zero or greater.");
        }

        // Example: the default 64 KiB × 2 buffers × 1000 MaxConnections is 128,000 KiB, about 125
        // MiB. At the 1 MiB cap the same ceiling gives about 2000 MiB.
        if (CopyBufferBytes <= 0)
        {
            errors.Add($"{nameof(CopyBufferBytes)} must be greater than zero.");
        }
        else if (CopyBufferBytes > MaxCopyBufferBytes)
        {
            errors.Add($"{nameof(CopyBufferBytes)} of {CopyBufferBytes} exceeds the " +
                       $"{MaxCopyBufferBytes} byte cap. Two buffers are held per connection, so " +
                       $"this multiplied by {nameof(MaxConnections)} is the relay's memory floor.");
        }

        // Observability must stay on its own port and off the agent ingress. A relay that exposed
        // its management plane on the agent-facing interface would put it on a customer network.
        if (!string.IsNullOrWhiteSpace(HealthListenAddress)
            && !IPAddress.TryParse(HealthListenAddress, out _))
        {
            errors.Add($"HealthListenAddress '{HealthListenAddress}' is not an IP address.");
        }

        // HealthPort is checked even when the endpoint would bind loopback. Its default is 9080.
        ValidatePort(HealthPort, nameof(HealthPort), errors);
        ValidatePositive(UpstreamProbeIntervalSeconds, nameof(UpstreamProbeIntervalSeconds), errors);

        // These are compared as strings. Only the same spelled address on the same port counts as
        // a collision.
        if (HealthPort == ListenPort && HealthListenAddress == ListenAddress)
        {
            errors.Add("HealthPort collides with ListenPort on the same address. The health " +
                       "surface must not share the port agents relay through.");
        }

        // This runs even when earlier checks failed, and it simply returns false for anything it
        // cannot parse.
        if (IsObviousSelfRoute())
        {
            errors.Add("UpstreamHost:UpstreamPort points at this gateway's own listener, so it " +
                       "would connect to itself in a loop. Point it at the upstream origin, " +
                       "bypassing any DNS override.");
        }

        return errors;
    }

    /// <summary>
    /// Refuses an upstream that is this relay's own listener.
    ///
    /// This is the most likely operator mistake and it fails badly: a self-route consumes two
    /// descriptors per attempted agent, so under any load it exhausts file descriptors and stops
    /// the gateway accepting live agents. The realistic case is resolving the Obmelor hostname
    /// without bypassing the override that redirected it here.
    /// </summary>
    private bool IsObviousSelfRoute()
    {
        // Only a literal upstream address on the listener's own port can be classified here; a DNS
        // name can only be judged at connect time.
        if (UpstreamPort != ListenPort || !IPAddress.TryParse(UpstreamHost, out var upstream))
        {
            return false;
        }

        if (IPAddress.TryParse(ListenAddress, out var listen))
        {
            // A wildcard listener accepts on every local interface, so a loopback address or any
            // address of this host on the same port is itself.
            if (listen.Equals(IPAddress.Any) || listen.Equals(IPAddress.IPv6Any))
            {
                return IPAddress.IsLoopback(upstream) || IsLocalAddress(upstream);
            }

            if (listen.Equals(upstream))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsLocalAddress(IPAddress address)
    {
        try
        {
            // This resolves this host's own name at validation time. A resolver failure counts as
            // "not local", so a DNS problem never blocks startup.
            return Dns.GetHostAddresses(Dns.GetHostName()).Any(a => a.Equals(address));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void ValidatePort(int port, string name, List<string> errors)
    {
        // Port 0 is rejected, because it would mean an OS-chosen port that agents could not be
        // told about.
        if (port is < 1 or > 65535)
        {
            errors.Add($"{name} must be between 1 and 65535.");
        }
    }

    private static void ValidatePositive(int value, string name, List<string> errors)
    {
        if (value <= 0)
        {
            errors.Add($"{name} must be greater than zero.");
        }
    }

    /// <summary>
    /// The address agents reach this gateway on. Bind a specific interface rather than a wildcard
    /// so the relay is not accidentally exposed on a customer WAN interface.
    /// </summary>
    public string ListenAddress { get; set; } = "";

    /// <summary>The single upstream host this gateway forwards to.</summary>
    public string UpstreamHost { get; set; } = "";

    /// <summary>Hard cap on concurrent connections. Bounds memory under a flood.</summary>
    public int MaxConnections { get; set; } = 1000;

    /// <summary>Cap per client IP so one source cannot consume the pool.</summary>
    public int MaxConnectionsPerIp { get; set; } = 50;

    /// <summary>
    /// Idle timeout before any WireGuard traffic has established a session, in seconds.
    /// A source that connects and sends nothing is reaped rather than holding a slot forever.
    /// </summary>
    public int FirstByteTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// How long to keep relaying to Obmelor after an agent has finished sending, so a half-close
    /// does not truncate a response that is still in flight.
    /// </summary>
    public int HalfCloseGraceSeconds { get; set; } = 30;

    /// <summary>
    /// This also bounds each readiness probe's connect, so one unreachable upstream delays a probe
    /// by at most this many seconds.
    /// </summary>
    public int ConnectTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// How long graceful shutdown waits for in-flight connections to finish before force-closing.
    /// </summary>
    public int DrainTimeoutSeconds { get; set; } = 30;

    /// <summary>Buffer size for each relay direction. Two are held per connection.</summary>
    public int CopyBufferBytes { get; set; } = 64 * 1024;

    /// <summary>
    /// Address the local health/readiness/metrics endpoint binds. Defaults to loopback so it is
    /// not exposed on the agent-facing interface.
    /// </summary>
    public string HealthListenAddress { get; set; } = "127.0.0.1";

    public int HealthPort { get; set; } = 9080;

    /// <summary>
    /// How often readiness re-checks reachability of the configured upstream.
    /// </summary>
    public int UpstreamProbeIntervalSeconds { get; set; } = 30;
}
