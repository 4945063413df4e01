/*
 * Turns a client WebSocket to one fixed address into a queue-based text channel that tries to
 * reconnect after drops. Connect opens the socket and starts four background loops that share one
 * cancellation token. A receiver rebuilds text frames into the incoming queue, a raiser passes
 * that queue to OnMessage, a pinger enqueues a ping every five seconds, and a sender writes the
 * outgoing queue to whichever socket is current. When a receive fails or the server closes, the
 * receiver hands off to the reconnection path, which starts a new receiver if it succeeds. Dispose
 * cancels the shared token, which stops the loops.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Callaro.Networking
{
    internal class AutoSocket : IDisposable
    {
        /// <summary>
        /// Raised from the raiser loop's background task, not from the receive loop, once per
        /// complete text message.
        /// </summary>
        public event Action<string> OnMessage;

        /// <summary>
        /// Carries a readable error description and can be raised from the sender, the receiver,
        /// the reconnection path or the enqueue helpers.
        /// </summary>
        public event Action<string> OnError;

        /// <summary>
        /// Replaced on reconnection and null between a drop and recovery and after Dispose; the
        /// sender reads it for each send, so queued messages go to the newest socket.
        /// </summary>
        private ClientWebSocket currentWebSocket;

        /// <summary>
        /// Created only by a successful Connect; its token stops every background loop, and it is
        /// null before Connect and after Dispose.
        /// </summary>
        private CancellationTokenSource shouldBeAliveTokenSource;

        private readonly Uri Address;

        /// <summary>
        /// RecoverConnection uses a literal ten-second limit of the same value rather than this
        /// constant.
        /// </summary>
        public const int RECOVERY_TIMEOUT_SECONDS = 10;

        public bool IsAlive => this.currentWebSocket?.State == WebSocketState.Open;

        /// <summary>
        /// True only from a successful Connect until Dispose cancels or clears the source.
        /// </summary>
        public bool ShouldBeAlive => this.shouldBeAliveTokenSource != null && !this.shouldBeAliveTokenSource.IsCancellationRequested;

        public void Dispose()
        {
            Log.LogDebug("Disposing of AutoSocket");
            // Cancelling first makes ShouldBeAlive false, so the receiver treats its resulting
            // cancellation as a stop and does not start a reconnection.
            this.shouldBeAliveTokenSource?.Cancel();
            try
            {
                // An open socket gets a close handshake limited to three seconds, and a socket in
                // any other state is disposed directly.
                if (this.currentWebSocket != null && this.currentWebSocket.State == WebSocketState.Open)
                {
                    Log.LogDebug("Closing socket");

                    // CloseAsync is not awaited, so Dispose returns without waiting for the
                    // handshake to finish.
                    this.currentWebSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "ok", this.CreateTimeoutToken(TimeSpan.FromSeconds(3.0)).Token);
                }
                else
                {
                    Log.LogDebug("Disposing of socket");

                    this.currentWebSocket?.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.LogDebug("Exception occurred while attempting to dispose of AutoSocket");
                Log.LogDebug(e.ToString());
            }
            // Clearing both fields makes IsAlive and ShouldBeAlive report false from here on.
            this.currentWebSocket = null;
            this.shouldBeAliveTokenSource = null;
        }

        /// <summary>
        /// Unbounded queue filled by the receiver through OnMessageRecieved and drained by the
        /// raiser loop.
        /// </summary>
        private BlockingCollection<string> incomingMessageQueue = new BlockingCollection<string>();

        /// <summary>
        /// Unbounded queue filled by Send, including the pings from KeepAlive, and drained by the
        /// sender loop.
        /// </summary>
        private BlockingCollection<string> outgoingMessageQueue = new BlockingCollection<string>();

        private static readonly ILogger Log = LogFactory.CreateLogger<AutoSocket>();

        /// <summary>
        /// Serializes the Add calls made by Send and OnMessageRecieved.
        /// </summary>
        private object _lock = new object();

        public AutoSocket(string url)
        {
            // The Uri constructor parses the string here, so a malformed URL throws from the
            // constructor and not from Connect.
            this.Address = new Uri(url);
        }

        /// <summary>
        /// Sends an application-level ping through the outgoing queue every interval, on top of the
        /// protocol keep-alive set in ConnectInternal. It stops when the token is cancelled during
        /// the delay or ShouldBeAlive turns false.
        /// </summary>
        private async Task KeepAlive(CancellationToken token, TimeSpan interval)
        {
            while (this.ShouldBeAlive)
            {
                try
                {
                    await Task.Delay(interval, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                Log.LogTrace("Sending ping.");
                this.Send("{\"object_type\":\"ping\"}");
            }
        }

        /// <summary>
        /// Returns false when the connection fails or is cancelled, and throws if a previous
        /// Connect is still alive. The caller's token only limits this first handshake, because the
        /// loops run on a separate token.
        /// </summary>
        public async Task<bool> Connect(CancellationToken token)
        {
            if (this.ShouldBeAlive)
            {
                throw new InvalidOperationException("Connect has already been called on AutoSocket. It should only be called once.");
            }
            Log.LogDebug($"Attempting websocket connection to {this.Address}");
            ClientWebSocket ws = await this.ConnectInternal(token);
            if (ws != null)
            {
                this.currentWebSocket = ws;
                // The token source is created only after a socket exists, so a failed Connect
                // leaves ShouldBeAlive false and Connect can be called again.
                this.shouldBeAliveTokenSource = new CancellationTokenSource();
                // These loops are started without being awaited, so Connect returns true while
                // they keep running in the background.
                this.BeginRecieve(ws, this.shouldBeAliveTokenSource.Token);
                this.BeginRaiseMessages(this.shouldBeAliveTokenSource.Token);
                this.KeepAlive(this.shouldBeAliveTokenSource.Token, TimeSpan.FromSeconds(5.0));
                this.BeginSend(this.shouldBeAliveTokenSource.Token);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns every connection failure, cancelled or otherwise, into a null result, so callers
        /// test for null instead of catching.
        /// </summary>
        private async Task<ClientWebSocket> ConnectInternal(CancellationToken token)
        {
            ClientWebSocket ws = new ClientWebSocket();
            // Protocol-level keep-alive pings, separate from the JSON ping that KeepAlive queues.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(5.0);
            try
            {
                await ws.ConnectAsync(this.Address, token);
            }
            catch (TaskCanceledException)
            {
                Log.LogDebug("Connection cancelled.");
                return null;
            }
            catch (WebSocketException e) when (e.InnerException is OperationCanceledException)
            {
                Log.LogDebug("Connection cancelled (2).");
                return null;
            }
            catch (Exception e)
            {
                Log.LogDebug("Connection failed: " + e.Message);
                Log.LogDebug(e.ToString());
                return null;
            }
            return ws;
        }

        private CancellationTokenSource CreateTimeoutToken(TimeSpan duration)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter(duration);
            return cts;
        }

        /// <summary>
        /// The returned token fires when the caller's token is cancelled or the duration passes,
        /// whichever comes first.
        /// </summary>
        private static CancellationTokenSource CreateLinkedTokenWithTimeout(CancellationToken token, TimeSpan duration)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter(duration);
            return CancellationTokenSource.CreateLinkedTokenSource(token, cts.Token);
        }

        /// <summary>
        /// Retries with a 250 ms pause until a socket connects, Dispose runs, or ten seconds pass
        /// or the caller cancels. If every attempt failed at once, that would give roughly 40
        /// attempts.
        /// </summary>
        private async Task<ClientWebSocket> RecoverConnection(CancellationToken token)
        {
            Log.LogInformation("Attempting to recover dropped connection...");
            CancellationTokenSource cts = AutoSocket.CreateLinkedTokenWithTimeout(token, TimeSpan.FromSeconds(10.0));
            int attempts = 0;
            while (!this.IsAlive && this.ShouldBeAlive && !cts.IsCancellationRequested)
            {
                // The post-increment logs the first attempt as 0, so the final log shows the true
                // number of attempts made.
                Log.LogDebug($"Attempting to recover connection ({attempts++})");
                ClientWebSocket ws = await this.ConnectInternal(cts.Token);
                if (ws != null)
                {
                    Log.LogInformation("Connection recovered.");
                    return ws;
                }
                await Task.Delay(250);
            }
            Log.LogDebug($"Unable to recover connection after {attempts} attempts.");
            return null;
        }

        /// <summary>
        /// Clearing the socket first makes IsAlive false, so the sender waits and
        /// RecoverConnection's loop can run. On success only a new receiver is started, because the
        /// sender, raiser and pinger never hold the socket and keep running.
        /// </summary>
        private async Task<bool> AttemptReconnection(CancellationToken token)
        {
            this.currentWebSocket = null;
            if (!this.ShouldBeAlive)
            {
                return false;
            }
            ClientWebSocket ws = await this.RecoverConnection(token);
            if (ws != null)
            {
                this.currentWebSocket = ws;
                this.BeginRecieve(ws, token);
                return true;
            }
            // The error is reported only if the failure did not come from a Dispose during
            // recovery.
            if (this.ShouldBeAlive)
            {
                this.OnError?.Invoke("Failed to recover connection. Please check your internet connection and reconnect.");
            }
            return false;
        }

        /// <summary>
        /// StartNew with an async delegate returns a nested task, so awaiting it only waits until
        /// the delegate's first await. The loop then runs on its own until it is cancelled or
        /// fails.
        /// </summary>
        private async Task BeginSend(CancellationToken token)
        {
            await Task.Factory.StartNew(async delegate
            {
                try
                {
                    if (!this.ShouldBeAlive)
                    {
                        return;
                    }
                    while (true)
                    {
                        // The one-second timeout wakes the loop regularly, and cancelling the
                        // token throws OperationCanceledException, which the outer catch swallows.
                        if (!this.outgoingMessageQueue.TryTake(out var msg, 1000, token))
                        {
                            Log.LogTrace("No new messages to send.");
                        }
                        else
                        {
                            int attempts = 0;
                            // Waits for a reconnection before sending. Fifty checks at 250 ms is
                            // about 12.5 seconds, longer than the ten-second recovery window. The
                            // 51st check throws TimeoutException, which the outer catch reports,
                            // and then sending stops.
                            while (this.ShouldBeAlive && !this.IsAlive)
                            {
                                int num = attempts + 1;
                                attempts = num;
                                if (num > 50)
                                {
                                    throw new TimeoutException($"Socket was not alive after checking {attempts} times. Aborting send.");
                                }
                                Log.LogDebug($"Signal send pending: socket not alive ({attempts})");
                                await Task.Delay(250, token);
                            }
                            // Each send has its own five-second limit, linked to the shared token.
                            using (CancellationTokenSource cts = AutoSocket.CreateLinkedTokenWithTimeout(token, TimeSpan.FromSeconds(5.0)))
                            {
                                try
                                {
                                    await this.currentWebSocket.SendAsync(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(msg)), WebSocketMessageType.Text, endOfMessage: true, cts.Token);
                                }
                                catch (Exception e) when (e is TaskCanceledException || e is OperationCanceledException)
                                {
                                    // A timed-out send reports an error and ends the sender loop,
                                    // so later messages stay queued.
                                    this.OnError?.Invoke("Timed out during message sending. Please check your internet connection and reconnect.");
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception e) when (e is TaskCanceledException || e is OperationCanceledException)
                {
                }
                catch (Exception e3)
                {
                    // Any other failure, including the TimeoutException above, ends the sender
                    // loop after it is reported.
                    Log.LogDebug(e3.ToString());
                    this.OnError?.Invoke("An exception occurred during message sending. Please check your internet connection and reconnect.");
                }
                finally
                {
                    Log.LogDebug("Send thread closed.");
                }
            });
        }

        /// <summary>
        /// Reads into a 1 KB buffer. A message that fits in one frame is decoded straight from the
        /// buffer, and longer ones build up in memoryStream until EndOfMessage. The loop exits when
        /// the socket leaves the Open state or it hands off to reconnection.
        /// </summary>
        private async Task BeginRecieve(ClientWebSocket ws, CancellationToken token)
        {
            ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[1024]);
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await ws.ReceiveAsync(buffer, token);
                    }
                    catch (Exception e)
                    {
                        // Cancellation counts as a stop only after Dispose. Any other exception,
                        // including a cancellation while still alive, is treated as a dropped
                        // connection.
                        if (e is OperationCanceledException && !this.ShouldBeAlive)
                        {
                            Log.LogDebug("Receiver stopped via cancellation.");
                            break;
                        }
                        Log.LogDebug("Exception in signaler: " + e.Message);
                        Log.LogDebug(e.StackTrace);
                        if (e.InnerException != null)
                        {
                            Log.LogDebug(e.InnerException.ToString());
                        }

                        // Not awaited: this receiver exits while reconnection runs, and a new
                        // receiver starts if it succeeds.
                        AttemptReconnection(token);
                        break;
                    }
                    switch (result.MessageType)
                    {
                        case WebSocketMessageType.Close:
                            // Answers the server's close frame with this side's own close, limited
                            // to three seconds.
                            if (this.currentWebSocket != null)
                            {
                                using (CancellationTokenSource cts2 = this.CreateTimeoutToken(TimeSpan.FromSeconds(3.0)))
                                {
                                    await this.currentWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "reconnecting", cts2.Token);
                                }
                            }
                            // A "restart" description or any unknown one leads to reconnection,
                            // while "timeout" reports an error and ends receiving without
                            // reconnecting.
                            if (result.CloseStatusDescription == "restart")
                            {
                                Log.LogDebug("Signaling server restarting.");
                            }
                            else
                            {
                                if (result.CloseStatusDescription == "timeout")
                                {
                                    this.OnError?.Invoke("Recieved an unexpected timeout from the server.");
                                    return;
                                }
                                Log.LogWarning("Recieved an unexpected close frame from the server.");
                            }

                            AttemptReconnection(token);
                            return;
                        case WebSocketMessageType.Binary:
                            // The throw reaches the outer catch, which reports an error, so the
                            // receiver ends without reconnecting.
                            throw new ArgumentException("Binary messages are not supported.");
                        case WebSocketMessageType.Text:
                            // A message of, for example, 300 bytes arrives as one frame with
                            // EndOfMessage set and an empty stream, so it takes this branch. A
                            // 2500-byte message arrives as 1024 and 1024 bytes without
                            // EndOfMessage, which are appended, and then a final 452 bytes that
                            // completes it.
                            if (memoryStream.Length == 0L && result.EndOfMessage)
                            {
                                string msg = System.Text.Encoding.UTF8.GetString(buffer.Array, 0, result.Count);
                                this.OnMessageRecieved(msg);
                            }
                            else if (!result.EndOfMessage)
                            {
                                await memoryStream.WriteAsync(buffer.Array, 0, result.Count);
                            }
                            else
                            {
                                await memoryStream.WriteAsync(buffer.Array, 0, result.Count);
                                // Disposing the reader also disposes memoryStream, which is why a
                                // new stream is assigned before the next message.
                                using (System.IO.StreamReader reader = new System.IO.StreamReader(memoryStream))
                                {
                                    memoryStream.Seek(0L, System.IO.SeekOrigin.Begin);
                                    string msg = reader.ReadToEnd();
                                    this.OnMessageRecieved(msg);
                                    memoryStream = new MemoryStream();
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception e2)
            {
                Log.LogError("An exception occurred in the signaling receive thread:\n" + e2);
                this.OnError?.Invoke("An exception occurred in the signaling recieve thread: " + e2.Message);
            }
            finally
            {
                memoryStream.Dispose();
                Log.LogDebug("Signaler receive thread stopped.");
            }
        }

        /// <summary>
        /// Hands queued messages to OnMessage on a separate task, so slow handlers do not hold up
        /// the receive loop.
        /// </summary>
        private async Task BeginRaiseMessages(CancellationToken token)
        {
            await Task.Factory.StartNew(delegate
            {
                try
                {
                    // Only cancellation ends this loop. An exception thrown by an OnMessage
                    // handler is logged, and the next message is raised.
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            while (true)
                            {
                                // The one-second timeout lets the loop wake regularly, and
                                // cancelling the token throws the exception that ends it.
                                if (this.incomingMessageQueue.TryTake(out var msg, 1000, token))
                                {
                                    this.OnMessage?.Invoke(msg);
                                    continue;
                                }
                                Log.LogTrace("No new messages to recieve.");
                            }
                        }
                        catch (Exception e) when (e is TaskCanceledException || e is OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception e2)
                        {
                            Log.LogError($"An exception occurred while calling {this.OnMessage}");
                            Log.LogDebug(e2.ToString());
                            continue;
                        }
                    }
                }
                finally
                {
                    Log.LogDebug("Message raise thread closed.");
                }
            });
        }

        /// <summary>
        /// Enqueues under the shared lock and reports a failure through OnError instead of throwing
        /// into the receive loop.
        /// </summary>
        private void OnMessageRecieved(string message)
        {
            lock (this._lock)
            {
                try
                {
                    this.incomingMessageQueue.Add(message);
                }
                catch (Exception e)
                {
                    Log.LogDebug("An exception occurred while attempting receiving signal: " + e);
                    this.OnError?.Invoke("An exception occurred while attempting to receiving a message. Please contact support if issues persist.");
                }
            }
        }

        /// <summary>
        /// Only enqueues the message, so it returns before anything is transmitted. Messages queued
        /// before Connect are sent once the sender loop starts.
        /// </summary>
        public void Send(string msg)
        {
            lock (this._lock)
            {
                try
                {
                    this.outgoingMessageQueue.Add(msg);
                }
                catch (Exception e)
                {
                    Log.LogDebug("An exception occurred while attempting to send a signal: " + e);
                    this.OnError?.Invoke("An exception occurred while attempting to send a message. Please contact support if issues persist.");
                }
            }
        }
    }
}
