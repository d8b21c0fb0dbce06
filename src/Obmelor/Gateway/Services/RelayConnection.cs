using System.Buffers;
using System.Net.Sockets;
using Obmelor.Gateway.Diagnostics;

namespace Obmelor.Gateway.Services;

/// <summary>
/// The relay, isolated from sockets and services so its duplex and
/// half-close behavior is testable over in-memory sockets.
/// </summary>
internal static class RelayConnection
{
    /// <summary>
    /// Copies both directions concurrently. Each direction half-closes the
    /// other side when its source ends, so requests pipelined after a
    /// half-close are never lost. Once one direction ends, the other is
    /// granted a grace window to finish on its own, then the relay ends.
    /// Returns true on a clean relay, false on a transport fault; the caller
    /// disposes both sockets either way.
    /// </summary>
    public static async Task<bool> RunAsync(
        Socket downstream,
        Socket upstream,
        int bufferSize,
        TimeSpan halfCloseGrace,
        GatewayMetrics metrics,
        ILogger logger,
        string instanceId,
        long connectionId,
        CancellationToken stoppingToken)
    {
        // One linked source cancels both pumps, whether the trigger is a fault, an expired grace
        // window or shutdown through stoppingToken.
        using var stopPumps = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var toUpstream = PumpAsync(
            downstream, upstream, bufferSize, metrics.BytesRelayedToUpstream, stopPumps.Token);
        var toDownstream = PumpAsync(
            upstream, downstream, bufferSize, metrics.BytesRelayedToDownstream, stopPumps.Token);

        var first = await Task.WhenAny(toUpstream, toDownstream);
        // A pump faults only on a transport error, because cancellation and end-of-stream both
        // return normally. A fault therefore cancels the other direction at once, with no grace.
        if (first.IsFaulted)
        {
            stopPumps.Cancel();
        }

        var second = first == toUpstream ? toDownstream : toUpstream;
        // For example, downstream half-closes after its request, and upstream then has
        // halfCloseGrace to finish the response and close. If shutdown cancels the delay, WhenAny
        // also returns early and the relay is cancelled.
        if (!first.IsFaulted && await Task.WhenAny(second, Task.Delay(halfCloseGrace, stoppingToken)) != second)
        {
            stopPumps.Cancel();
        }

        try
        {
            // Any outcome of the second pump is discarded, including a fault. Only the first pump
            // decides the return value.
            await second;
        }
        catch (Exception)
        {
        }

        if (first.IsFaulted)
        {
            logger.LogWarning(first.Exception!.GetBaseException(),
                "Gateway {InstanceId} connection {ConnectionId}: relay ended on a transport fault",
                instanceId, connectionId);
            return false;
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Gateway {InstanceId} connection {ConnectionId}: relay closed cleanly",
                instanceId, connectionId);
        }

        return true;
    }

    private static async Task PumpAsync(
        Socket from, Socket to, int bufferSize, Action<long> recordBytes, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
        try
        {
            while (true)
            {
                int read;
                try
                {
                    // Rent may return a larger array, so reads are limited to bufferSize bytes.
                    read = await from.ReceiveAsync(buffer.AsMemory(0, bufferSize), SocketFlags.None, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the pump without a half-close; the caller's Close shuts
                    // both sockets.
                    return;
                }

                if (read == 0)
                {
                    // End-of-stream is passed on as a send-side shutdown, so the peer sees EOF and
                    // can still reply.
                    HalfClose(to);
                    return;
                }

                var offset = 0;
                while (offset < read)
                {
                    // SendAsync may accept fewer bytes than offered, so the loop runs until the
                    // whole read is forwarded.
                    offset += await to.SendAsync(buffer.AsMemory(offset, read - offset), SocketFlags.None, cancellationToken);
                }

                // Bytes are recorded only once fully sent, so a send that fails partway counts
                // nothing.
                recordBytes(read);
            }
        }
        finally
        {
            // The pool is shared process-wide and the buffer held relayed payload, so it is
            // cleared on return.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    private static void HalfClose(Socket socket)
    {
        try
        {
            // The socket may already be shut down or reset, and a failed half-close changes
            // nothing for the relay.
            socket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
        }
    }
}
