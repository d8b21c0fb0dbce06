/*
 * Exercises the health HTTP service and the metrics behind it: liveness, readiness with a
 * reachable and an unreachable upstream, the metrics text, the 404 body, how the listen prefix is
 * built and the average connect time. The endpoint tests run a TestGateway and poll through
 * WaitUntilAsync, because readiness depends on an upstream probe that runs in the background.
 * .Result is used inside the synchronous condition delegates, since WaitUntilAsync takes a
 * Func<bool>.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Obmelor.Gateway.Diagnostics;
using static Obmelor.Gateway.Tests.TestGateway;

namespace Obmelor.Gateway.Tests;

public class DiagnosticsTests
{
    [Fact]
    public async Task Serves_liveness_readiness_metrics_and_a_404_listing_the_endpoints()
    {
        await using var gateway = new TestGateway();
        await gateway.StartAsync();
        using var http = await gateway.StartHealthAsync();

        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("health/live")).StatusCode);
        // Readiness may not be OK until a probe has reached the upstream, so the test polls
        // instead of asserting once.
        await WaitUntilAsync(() => http.GetAsync("health/ready").Result.StatusCode == HttpStatusCode.OK);
        Assert.Contains("\"status\":\"ready\"", await http.GetStringAsync("health/ready"));
        // The doubled braces give literal braces. The counter is labelled with the relay's
        // instance id and is 0 because no client has connected.
        Assert.Contains($"obmelor_gateway_accepted_total{{instance=\"{gateway.Relay.InstanceId}\"}} 0",
            await http.GetStringAsync("metrics"));
        var notFound = await http.GetAsync("nope");
        Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
        // The 404 body lists the endpoints, checked here through one of them.
        Assert.Contains("/health/ready", await notFound.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Readiness_is_503_once_a_probe_finds_the_upstream_not_listening()
    {
        // A culture whose date separator is not "/" must not change the timestamp's form.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        await using var gateway = new TestGateway();
        // Stopping the test listener before the gateway starts leaves the upstream port closed, so
        // every probe is refused.
        gateway.Upstream.Stop();
        await gateway.StartAsync();
        using var http = await gateway.StartHealthAsync();

        HttpResponseMessage response = null!;
        JsonElement body = default;
        // GetProperty throws if the property is absent, so the body must always carry
        // upstreamCheckedAt. It becomes a string only once a probe has run, and the test waits for
        // that.
        await WaitUntilAsync(() =>
        {
            response = http.GetAsync("health/ready").Result;
            body = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
            return body.GetProperty("upstreamCheckedAt").ValueKind == JsonValueKind.String;
        });

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("not-ready", body.GetProperty("status").GetString());
        Assert.False(body.GetProperty("upstreamReachable").GetBoolean());
        // Digits only with '-' and ':' separators, a space before the time and a trailing Z, even
        // under the de-DE culture set above.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ$", body.GetProperty("upstreamCheckedAt").GetString());
    }

    [Theory]
    [InlineData("0.0.0.0", "http://+:9080/")]
    [InlineData("::1", "http://[::1]:9080/")]
    public void Health_prefix_turns_a_wildcard_into_plus_and_brackets_IPv6(string address, string prefix)
    {
        Assert.Equal(prefix, GatewayHealthService.BuildPrefix(address, 9080));
    }

    [Fact]
    public void Average_upstream_connect_time_is_zero_without_connects_and_the_mean_after()
    {
        var metrics = new GatewayMetrics();
        // With no connects recorded the mean is reported as 0, not worked out by dividing by zero.
        Assert.Equal(0, metrics.Snapshot().AverageUpstreamConnectMillis);

        metrics.UpstreamConnected(TimeSpan.FromMilliseconds(10));
        metrics.UpstreamConnected(TimeSpan.FromMilliseconds(15));

        // (10 + 15) / 2 = 12.5 ms.
        Assert.Equal(12.5, metrics.Snapshot().AverageUpstreamConnectMillis);
    }
}
