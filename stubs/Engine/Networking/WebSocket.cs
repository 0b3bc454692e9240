// Stand-in for the NativeWebSocket package: a WebSocket over System.Net.WebSockets.ClientWebSocket. The socket runs on
// worker threads; OnOpen, OnError and OnClose are raised on the main thread, and received messages wait in a queue
// until DispatchMessageQueue() is called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace NativeWebSocket
{
    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    /// <summary>The close status of RFC 6455.</summary>
    public enum WebSocketCloseCode
    {
        Normal = 1000,
        Away = 1001,
        ProtocolError = 1002,
        UnsupportedData = 1003,
        NoStatus = 1005,
        Abnormal = 1006,
        InvalidData = 1007,
        PolicyViolation = 1008,
        TooBig = 1009,
        MandatoryExtension = 1010,
        ServerError = 1011
    }

    public class WebSocket
    {
        readonly Uri uri;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        readonly Queue<byte[]> messages = new Queue<byte[]>();
        volatile WebSocketState state = WebSocketState.Closed;

        /// <summary>
        /// These are plain Action events, where the package declares its own delegate types
        /// (WebSocketOpenEventHandler, WebSocketMessageEventHandler, WebSocketErrorEventHandler,
        /// WebSocketCloseEventHandler). Lambda handlers attach to either, but code that names those
        /// delegate types will not compile against this stub.
        /// </summary>
        public event Action OnOpen;
        public event Action<string> OnError;
        public event Action<WebSocketCloseCode> OnClose;
        public event Action<byte[]> OnMessage;

        public WebSocket(string url)
        {
            uri = new Uri(url);
        }

        public WebSocketState State => state;

        /// <summary>Connects and then receives until the socket closes; the task ends then.</summary>
        public Task Connect()
        {
            state = WebSocketState.Connecting;
            return Task.Run(Run);
        }

        async Task Run()
        {
            WebSocketCloseCode code = WebSocketCloseCode.Abnormal;
            try
            {
                await socket.ConnectAsync(uri, cancel.Token);
                state = WebSocketState.Open;
                Player.Post(() => OnOpen?.Invoke());

                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        code = (WebSocketCloseCode)(int)(socket.CloseStatus ?? WebSocketCloseStatus.Empty);
                        if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            // The server closed first: answer its close frame.
                            await SendLocked(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancel.Token));
                        }
                        break;
                    }
                    message.Write(buffer, 0, received.Count);
                    if (received.EndOfMessage)
                    {
                        lock (messages)
                        {
                            messages.Enqueue(message.ToArray());
                        }
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception e)
            {
                if (state != WebSocketState.Closing)
                {
                    string error = e.Message;
                    Player.Post(() => OnError?.Invoke(error));
                }
                else
                {
                    code = WebSocketCloseCode.Normal;
                }
            }
            state = WebSocketState.Closed;
            Player.Post(() => OnClose?.Invoke(code));
        }

        /// <summary>Sends one text message; sends are queued so only one is on the wire at a time.</summary>
        public async Task SendText(string message)
        {
            if (state != WebSocketState.Open)
            {
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            try
            {
                await SendLocked(() => socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel.Token))
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                string error = e.Message;
                Player.Post(() => OnError?.Invoke(error));
            }
        }

        /// <summary>Closes the socket; the task ends when the closing handshake is done (or given up after 5 s).</summary>
        public async Task Close()
        {
            if (state == WebSocketState.Connecting)
            {
                state = WebSocketState.Closing;
                cancel.Cancel();
                return;
            }
            if (state != WebSocketState.Open)
            {
                return;
            }
            state = WebSocketState.Closing;
            try
            {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await SendLocked(() => socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, limit.Token))
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                socket.Abort();
            }
        }

        /// <summary>Raises OnMessage for every message received so far, on the calling thread.</summary>
        public void DispatchMessageQueue()
        {
            byte[][] pending;
            lock (messages)
            {
                if (messages.Count == 0)
                {
                    return;
                }
                pending = messages.ToArray();
                messages.Clear();
            }
            foreach (byte[] bytes in pending)
            {
                OnMessage?.Invoke(bytes);
            }
        }

        async Task SendLocked(Func<Task> send)
        {
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await send().ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }
    }
}
