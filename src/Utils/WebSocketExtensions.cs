using System.Buffers;
using System.Net.WebSockets;

namespace ZalleZo.LocalApp.Utils;

public static class WebSocketExtensions
{

    /// <summary>
    /// A single-segment buffer goes out in one frame; otherwise, each segment becomes a fragment of
    /// the same message.
    /// </summary>
    public static ValueTask SendAsync(this WebSocket webSocket, ReadOnlySequence<byte> buffer, WebSocketMessageType webSocketMessageType, CancellationToken cancellationToken = default)
    {
        if (buffer.IsSingleSegment)
            return webSocket.SendAsync(buffer.First, webSocketMessageType, true, cancellationToken: cancellationToken);
        else
            return SendMultiSegmentAsync(webSocket, buffer, webSocketMessageType, cancellationToken);
    }

    private static async ValueTask SendMultiSegmentAsync(WebSocket webSocket, ReadOnlySequence<byte> buffer, WebSocketMessageType webSocketMessageType, CancellationToken cancellationToken = default)
    {
        var position = buffer.Start;
        // Get a segment before the loop, so if we only have one segment, we
        // don't try to get another (and potentially wait for more to arrive)
        buffer.TryGet(ref position, out var previous);

        // EndOfMessage is set only on the final fragment, so the peer rebuilds a single message.
        while (buffer.TryGet(ref position, out var current))
        {
            // We now have the item after the one we want to send, so we know
            // previous is not the last one.
            await webSocket.SendAsync(previous, webSocketMessageType, endOfMessage: false, cancellationToken: cancellationToken).ConfigureAwait(false);
            previous = current;
        }

        // Send the last item.
        await webSocket.SendAsync(previous, webSocketMessageType, endOfMessage: true, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
