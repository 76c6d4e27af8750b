using System.Net.WebSockets;
using System.Text;

namespace EarnTime.Core;

/// <summary>
/// The device's socket to the manager: passes the signals it receives on to the agent.
/// </summary>
/// <remarks>
/// The socket only ever tells the agent that something changed, so a frame replayed or forged on the network
/// carries no data of its own. The channel opens with the device's own token and retries every failure after a
/// growing wait.
/// </remarks>
public sealed class RealtimeChannel(
    string apiBaseUrl,
    string deviceToken,
    Func<RealtimeSignal, CancellationToken, Task> onSignal,
    Action<bool> onConnectionChanged,
    Func<ClientWebSocket>? factory = null) : IDisposable
{
    private readonly Uri _endpoint = BuildEndpoint(apiBaseUrl);
    private readonly string _deviceToken = deviceToken;
    private readonly Func<RealtimeSignal, CancellationToken, Task> _onSignal = onSignal;
    private readonly Action<bool> _onConnectionChanged = onConnectionChanged;
    private readonly Func<ClientWebSocket> _factory = factory ?? (() => new ClientWebSocket());
    private readonly Random _random = new();
    private ClientWebSocket? _socket;

    /// <summary>
    /// The socket address for the manager at this address. The channel sits under /ws/, beside the API.
    /// </summary>
    public static Uri BuildEndpoint(string apiBaseUrl)
    {
        // Only the scheme and authority are kept, so any path on the API address is dropped and
        // the socket always sits at /ws/agent.
        Uri api = new(apiBaseUrl.TrimEnd('/'), UriKind.Absolute);
        // Every scheme other than https, http included, maps to an unencrypted ws connection.
        string scheme = api.Scheme == "https" ? "wss" : "ws";
        return new(scheme + "://" + api.Authority + "/ws/agent");
    }

    /// <summary>
    /// Keeps a socket open for as long as the service runs, waiting longer after each failure, with jitter so every
    /// device of a manager does not reconnect at once. Returns when <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        int attempt = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await ConnectAndReadAsync(cancellationToken);
                // A connection that closed cleanly resets the backoff, so the next wait starts
                // from attempt 0.
                attempt = 0;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Any network failure is the ordinary case for a roaming laptop, and polling still covers it.
                attempt++;
            }
            finally
            {
                // Runs on every exit from a connection, including cancellation, so a listener
                // always sees the disconnect.
                _onConnectionChanged(false);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // NextDouble gives jitter in [0, 1), within the range Delay clamps to.
                await Task.Delay(RealtimeBackoff.Delay(attempt, _random.NextDouble()), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ConnectAndReadAsync(CancellationToken cancellationToken)
    {
        using ClientWebSocket socket = _factory();
        // Kept so Dispose can abort a connection blocked in ReceiveAsync from another thread.
        _socket = socket;
        // The header has to be set before ConnectAsync; options cannot change after the handshake
        // starts.
        socket.Options.SetRequestHeader("x-device-token", _deviceToken);

        // Some networking stacks drop a long-idle socket before the server would.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        await socket.ConnectAsync(_endpoint, cancellationToken);
        _onConnectionChanged(true);

        byte[] buffer = new byte[8192];
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        Decoder decoder = Encoding.UTF8.GetDecoder();
        StringBuilder frame = new();
        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answering the server's close completes the handshake; CancellationToken.None
                // lets the reply go out even while shutting down.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }

            // One decoder carries a UTF-8 character split across two receives over to the next
            // chunk; the end of a message flushes it.
            frame.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
            if (!result.EndOfMessage)
            {
                continue;
            }

            RealtimeSignal signal = RealtimeFrame.Read(frame.ToString());
            // Cleared after each complete message so fragments of one frame never run into the
            // next.
            frame.Clear();
            if (signal != RealtimeSignal.None)
            {
                // An exception out of the handler ends the connection, so the agent's own error handling, not
                // this channel, decides whether the manager really is unreachable.
                await _onSignal(signal, cancellationToken);
            }
        }
    }

    public void Dispose()
    {
        _socket?.Dispose();
        _socket = null;
    }
}
