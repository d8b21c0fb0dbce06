/*
 * Checks option validation two ways. The first test runs the gateway's entry point in process
 * through reflection with the validate flag and captures what it writes to the console. The theory
 * calls Validate directly on otherwise-valid options, changed by one rule at a time. Console.Out
 * and Console.Error are swapped for string writers before the invocations and put back in a
 * finally, so later tests still write to the real console even if an invocation throws.
 */
using Obmelor.Gateway.Configuration;

namespace Obmelor.Gateway.Tests;

public class ConfigurationTests
{
    [Fact]
    public void Validate_flag_exits_78_with_every_missing_value_or_0_with_the_route()
    {
        // The entry point is taken from the assembly that defines GatewayOptions, so Program runs
        // in this process. EntryPoint is non-null for an executable assembly, hence the
        // null-forgiving operator.
        var main = typeof(GatewayOptions).Assembly.EntryPoint!;
        var output = new StringWriter();
        var error = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        int invalid, valid;
        try
        {
            // With only the flag, none of the four required values is set. The test expects exit
            // code 78 and one "  - " line per missing value on stderr.
            invalid = (int)main.Invoke(null, [new[] { "--validate" }])!;
            // With all four values supplied as configuration switches, the same flag must return 0
            // and print the route.
            valid = (int)main.Invoke(null, [new[]
            {
                "--Gateway:ListenAddress=127.0.0.1", "--Gateway:ListenPort=7600",
                "--Gateway:UpstreamHost=127.0.0.1", "--Gateway:UpstreamPort=7700", "--validate",
            }])!;
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }

        Assert.Equal(78, invalid);
        // Only lines starting with two spaces and a dash count as errors, so any heading line is
        // skipped. Splitting on '\n' leaves a trailing '\r' on Windows, which StartsWith does not
        // mind.
        var errors = error.ToString().Split('\n').Where(l => l.StartsWith("  - ")).ToArray();
        // Exactly four lines are expected, so unset optional settings must produce no errors of
        // their own.
        Assert.Equal(4, errors.Length);
        foreach (var name in new[] { "ListenAddress", "UpstreamHost", "ListenPort", "UpstreamPort" })
        {
            Assert.Contains(errors, e => e.StartsWith($"  - {name} "));
        }
        Assert.Equal(0, valid);
        Assert.Contains("listen 127.0.0.1:7600 -> upstream 127.0.0.1:7700", output.ToString());
    }

    /// <summary>
    /// Each case pairs a change to the baseline options with a fragment expected in the one
    /// resulting error, or null when the options must stay valid.
    /// </summary>
    public static TheoryData<Action<GatewayOptions>, string?> Rules => new()
    {
        // Self-route on a literal address, then on a wildcard listener.
        { o => o.UpstreamPort = o.ListenPort, "own listener" },
        { o => { o.ListenAddress = "0.0.0.0"; o.UpstreamPort = o.ListenPort; }, "own listener" },
        { o => o.HealthPort = o.ListenPort, "HealthPort collides" },
        // A drain of zero is allowed, a negative one is not.
        { o => o.DrainTimeoutSeconds = 0, null },
        { o => o.DrainTimeoutSeconds = -1, "DrainTimeoutSeconds must be zero or greater" },
        { o => o.CopyBufferBytes = GatewayOptions.MaxCopyBufferBytes + 1, "byte cap" },
    };

    [Theory]
    [MemberData(nameof(Rules))]
    public void Validate_applies_each_rule(Action<GatewayOptions> change, string? expected)
    {
        var options = new GatewayOptions
        {
            ListenAddress = "127.0.0.1",
            ListenPort = 7600,
            UpstreamHost = "127.0.0.1",
            UpstreamPort = 7700,
        };
        change(options);

        var errors = options.Validate();

        if (expected is null)
        {
            Assert.Empty(errors);
        }
        else
        {
            // Assert.Single fails if a change breaks more than one rule, so each case proves one
            // rule in isolation; Contains then matches the fragment within that message.
            Assert.Contains(expected, Assert.Single(errors));
        }
    }
}
