using System.Buffers;
using System.IO.Pipelines;
using System.Net.WebSockets;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Utils;

namespace ZalleZo.LocalApp.WebServer;

/// <summary>
/// Bridges one WebSocket to a pair of in-memory pipes: the application reads Input and writes
/// Output, while two loops copy frames between the socket and the other ends.
/// </summary>
public class WebSocketsTransport
{
    public PipeReader Input => server!.Input;
    public PipeWriter Output => server!.Output;
    /// <summary>
    /// Completes when the socket has closed.
    /// </summary>
    public Task Running => running;
    private readonly TimeSpan closeTimeout = TimeSpan.FromSeconds(5);
    private readonly WebSocket webSocket;

    private readonly CancellationTokenSource stopCts = new();
    private Task running = Task.CompletedTask;
    private IDuplexPipe? server;
    private IDuplexPipe? client;
    private volatile bool aborted;
    private readonly SemaphoreSlim outputLock = new(1, 1);

    public WebSocketsTransport(WebSocket webSocket)
    {
        this.webSocket = webSocket;
    }

    public void Start()
    {
        // Input and Output must exist before processSocketAsync starts, because both loops use the
        // client ends straight away. Each flush waits until the other end has read it, so a read
        // holds one whole message and the socket sends each written message as its own frame.
        var messageAtATime = new PipeOptions(pauseWriterThreshold: 1, resumeWriterThreshold: 1);
        var pair = DuplexPipe.CreateConnectionPair(messageAtATime, messageAtATime);
        server = pair.Server;
        client = pair.Client;

        running = processSocketAsync();
    }

    /// <summary>
    /// Output takes one writer at a time, so messages written from several tasks are not mixed.
    /// </summary>
    public async Task Write(Func<PipeWriter, Task> write)
    {
        await outputLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await write(Output).ConfigureAwait(false);
        }
        finally
        {
            outputLock.Release();
        }
    }

    private async Task processSocketAsync()
    {
        var receiving = startReceiving(webSocket);
        var sending = startSending(webSocket);

        var trigger = await Task
            .WhenAny(receiving, sending)
            .ConfigureAwait(false);

        // Once either loop ends, the other gets closeTimeout to finish before every socket call is
        // cancelled.
        stopCts.CancelAfter(closeTimeout);

        // If the peer closed first, the send loop gets a chance to flush pending replies and send
        // its own close.
        if (trigger == receiving)
        {
            // This wakes the send loop, which is waiting in ReadAsync, so that it sees IsCanceled
            // and moves on to the close handshake.
            client!.Input.CancelPendingRead();
            var resolved = await Task
                .WhenAny(sending, Task.Delay(closeTimeout, stopCts.Token))
                .ConfigureAwait(false);
            if (resolved != sending)
            {
                // This flag must be set before Abort so that the receive loop's catch does not
                // pass the abort exception to the application.
                aborted = true;
                webSocket.Abort();
            }
        }
        else
        {
            // If sending ended first, nothing more can reach the peer, so the socket is aborted
            // and any writer blocked on a flush is released.
            aborted = true;
            webSocket.Abort();
            client!.Output.CancelPendingFlush();
        }
    }

    private async Task startReceiving(WebSocket socket)
    {
        try
        {
            // Start receiving data and writing
            while (true)
            {
                // A zero-byte receive waits for data without renting a buffer, so idle connections
                // hold no pooled memory.
                var result = await socket.ReceiveAsync(Memory<byte>.Empty, stopCts.Token).ConfigureAwait(false);

                // Only a normal closure ends reading quietly; any other close status reaches the
                // application as an error.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.CloseStatus != WebSocketCloseStatus.NormalClosure)
                        throw new InvalidOperationException($"Websocket closed with error: {socket.CloseStatus}.");

                    return;
                }

                // Fix for large data chunks coming in
                // https://github.com/aspnet/AspNetCore/issues/31795
                do
                {
                    // A large message can arrive in several receives, so each chunk goes into
                    // fresh pipe memory until EndOfMessage is seen.
                    var memory = client!.Output.GetMemory();
                    result = await socket.ReceiveAsync(memory, stopCts.Token).ConfigureAwait(false);

                    // Need to check again because a close can happen between a 0-byte read and the actual read
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.CloseStatus != WebSocketCloseStatus.NormalClosure)
                            throw new InvalidOperationException($"Websocket closed with error: {socket.CloseStatus}.");

                        return;
                    }

                    client.Output.Advance(result.Count);
                } while (!result.EndOfMessage);

                // The message is flushed once whole, so the reader always sees complete messages.
                var writeResult = await client!.Output.FlushAsync().ConfigureAwait(false);

                // If the reader has completed or cancelled, no later message could be delivered.
                if (writeResult.IsCanceled || writeResult.IsCompleted)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // After an abort, the exception is only a result of that abort and is not reported.
            if (!aborted)
            {
                client!.Output.Complete(ex);
            }
        }
        finally
        {
            // Once Output has been completed with an error, this second Complete does not replace
            // that error.
            client!.Output.Complete();
        }
    }

    private async Task startSending(WebSocket socket)
    {
        Exception? error = null;

        try
        {
            try
            {
                while (true)
                {
                    var result = await client!.Input.ReadAsync().ConfigureAwait(false);
                    var buffer = result.Buffer;

                    try
                    {
                        // Get a frame from the application

                        if (result.IsCanceled)
                        {
                            break;
                        }

                        if (!buffer.IsEmpty)
                        {
                            try
                            {
                                if (webSocketCanSend())
                                {
                                    // Every outgoing message is sent as Text, because the
                                    // application writes JSON.
                                    await socket.SendAsync(buffer, WebSocketMessageType.Text, stopCts.Token).ConfigureAwait(false);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch
                            {
                                // We're done sending
                                break;
                            }
                        }
                        else if (result.IsCompleted)
                        {
                            break;
                        }
                    }
                    finally
                    {
                        // The whole buffer is always marked as consumed, even on break, so the
                        // pipe never holds data that was already sent.
                        client!.Input.AdvanceTo(buffer.End);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }
        finally
        {
            // Close is sent only when the state still allows sending; after CloseSent or Aborted,
            // another close would throw.
            if (webSocketCanSend())
            {
                try
                {
                    if (OperatingSystem.IsBrowser())
                    {
                        // WebSocket.CloseOutputAsync is not supported in the browser because
                        // the close handshake is not exposed in javascript:
                        // https://developer.mozilla.org/en-US/docs/Web/API/WebSocket/close
                        await socket.CloseAsync(
                            error != null
                                ? WebSocketCloseStatus.InternalServerError
                                : WebSocketCloseStatus.NormalClosure,
                            statusDescription: string.Empty,
                            stopCts.Token
                        ).ConfigureAwait(false);
                    }
                    else
                    {
                        await socket.CloseOutputAsync(
                            error != null
                                ? WebSocketCloseStatus.InternalServerError
                                : WebSocketCloseStatus.NormalClosure,
                            statusDescription: string.Empty,
                            stopCts.Token
                        ).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Fail ok, The app is finished, but no need to throw from the transport.
                }
            }

            client!.Input.Complete();
        }
    }

    private bool webSocketCanSend()
    {
        // True while the socket has not been aborted, closed or had a close sent.
        return !(webSocket.State == WebSocketState.Aborted
                 || webSocket.State == WebSocketState.Closed
                 || webSocket.State == WebSocketState.CloseSent);
    }

    public async Task StopAsync()
    {
        // If Start was never called, the pipes are null and there is nothing to stop.
        if (client == null) return; // transport never started.

        // Now stop holding the output. We need to do this so the PipeReaders go
        // away and so they don't hold onto references to pooled memory.
        server!.Output.Complete();
        server!.Input.Complete();

        // This wakes the send loop so that it stops even while the peer stays silent.
        client.Input.CancelPendingRead();
        stopCts.CancelAfter(closeTimeout);

        try
        {
            // Errors from the loops or from a late close are ignored during shutdown; the socket
            // and token are disposed in every case.
            await running.ConfigureAwait(false);

            if (webSocket.State != WebSocketState.Closed)
            {
                await webSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, null, stopCts.Token);
            }
        }
        catch { }
        finally
        {
            webSocket?.Dispose();
            stopCts.Dispose();
        }
    }
}
