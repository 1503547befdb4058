/*
 * Sends one framed JSON control packet to the core's TCP address. The request/response variant
 * then reads reply frames until it sees a terminal frame, a daemon-started frame, the timeout or a
 * disconnect. Both methods parse host:port from options, open a new connection per call, and use
 * one timeout for connecting, writing and reading. While waiting, the reader sends
 * query_active_jobs probes on the same connection, and it republishes replies to run_skill or
 * run_workflow as runtime_frame shell events.
 */
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    private async Task<List<JsonObject>> ExchangeControlPacketAsync(
        byte packetType,
        JsonObject payload,
        TimeSpan timeout,
        bool singleFrame)
    {
        var parts = options.CrabCoreSocketAddr.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var port))
        {
            throw new InvalidOperationException("invalid_core_socket_addr");
        }

        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(timeout);
        await client.ConnectAsync(parts[0], port, cts.Token);
        using var stream = client.GetStream();
        stream.ReadTimeout = (int)timeout.TotalMilliseconds;
        stream.WriteTimeout = (int)timeout.TotalMilliseconds;
        var requestBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await stream.WriteAsync(EncodeFrame(packetType, requestBytes), cts.Token);
        var responses = new List<JsonObject>();
        var deadline = DateTimeOffset.UtcNow.Add(timeout);
        Task<JsonNode>? pendingFrameTask = null;
        while (DateTimeOffset.UtcNow < deadline)
        {
            var remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }
            JsonNode frame;
            try
            {
                // A read that lost the race to the idle delay stays in pendingFrameTask and is
                // awaited again on the next pass, so a frame arriving during a probe is neither
                // dropped nor read twice.
                pendingFrameTask ??= DecodeFrameAsync(stream, cts.Token);
                // Waiting is cut into slices of at most 15 seconds: with 40 seconds left, the loop
                // waits 15, sends a probe, waits again, and the last slice gets only the remaining
                // time.
                var idleDelay = remaining < TimeSpan.FromSeconds(15)
                    ? remaining
                    : TimeSpan.FromSeconds(15);
                var delayTask = Task.Delay(idleDelay, cts.Token);
                var completed = await Task.WhenAny(pendingFrameTask, delayTask);
                if (completed == delayTask)
                {
                    var probe = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
                    {
                        ["cmd"] = "query_active_jobs",
                    });
                    await stream.WriteAsync(EncodeFrame(packetType, probe), cts.Token);
                    await stream.FlushAsync(cts.Token);
                    continue;
                }
                // The task has already completed here, so this only unwraps its frame or rethrows
                // its read error into the catches below.
                frame = await pendingFrameTask.WaitAsync(remaining, cts.Token);
                pendingFrameTask = null;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The token, started before connect and write, can end before the loop deadline;
                // that is the deadline too.
                break;
            }
            catch (EndOfStreamException exc)
            {
                // A connection dropped before a terminal frame first triggers core recovery and
                // then surfaces as one error code.
                await RecoverCoreAfterSocketDisconnectAsync();
                throw new InvalidOperationException("core_disconnected_before_final_result", exc);
            }
            catch (IOException exc)
            {
                await RecoverCoreAfterSocketDisconnectAsync();
                throw new InvalidOperationException("core_disconnected_before_final_result", exc);
            }
            var decoded = frame.Deserialize<JsonObject>() ?? new JsonObject();
            responses.Add(decoded);
            if (StringEqualsAny(NodeString(payload["cmd"]), "run_skill", "run_workflow"))
            {
                await PublishShellEventAsync(new JsonObject
                {
                    ["type"] = "runtime_frame",
                    ["skill_code"] = NodeString(payload["skill_code"]),
                    ["session_id"] = FirstNonEmpty(
                        NodeString(payload["session_id"]),
                        NodeString(payload["invocation_id"])),
                    ["frame"] = decoded.DeepClone(),
                    ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                });
            }
            // Terminal detection searches for substrings in the compact serialized text, so these
            // keys and values match anywhere in the frame, nested or not.
            var frameText = frame.ToJsonString();
            if (
                singleFrame
                || frameText.Contains("\"behavior\":\"assistant_task_result\"")
                || (
                    frameText.Contains("\"cmd\":\"workflow_event\"")
                    && frameText.Contains("\"event\":\"workflow_finished\"")
                )
                || IsTerminalRuntimeUpdateFrame(decoded)
            )
            {
                return responses;
            }
            if (IsDaemonStartedFrame(decoded))
            {
                return responses;
            }
        }
        // When the deadline is reached, the method returns whatever frames arrived, possibly none,
        // rather than throwing.
        return responses;
    }

    /// <summary>
    /// One-way variant: it writes and flushes the packet, reads nothing, and closes the connection
    /// on return.
    /// </summary>
    private async Task ExchangeControlPacketOneWayAsync(
        byte packetType,
        JsonObject payload,
        TimeSpan timeout)
    {
        var parts = options.CrabCoreSocketAddr.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var port))
        {
            throw new InvalidOperationException("invalid_core_socket_addr");
        }
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(timeout);
        await client.ConnectAsync(parts[0], port, cts.Token);
        using var stream = client.GetStream();
        stream.WriteTimeout = (int)timeout.TotalMilliseconds;
        var requestBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await stream.WriteAsync(EncodeFrame(packetType, requestBytes), cts.Token);
        await stream.FlushAsync(cts.Token);
    }
}
