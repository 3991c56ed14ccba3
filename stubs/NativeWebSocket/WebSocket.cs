// Stand-in for the NativeWebSocket package: a WebSocket client over
// System.Net.WebSockets.ClientWebSocket, with the members that src/Network/WebSocketClient.cs uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    /// <summary>
    /// The package's WebSocketCloseCode also names other codes, such as ProtocolError (1002) and
    /// ServerError (1011); this one has four, so any other status the server sends comes out of
    /// ReceiveLoop as an unnamed value of this enum.
    /// </summary>
    public enum WebSocketCloseCode
    {
        Normal = 1000,
        Away = 1001,
        NoStatus = 1005,
        Abnormal = 1006
    }

    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public class WebSocket
    {
        private readonly Uri uri;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource connectCancel = new CancellationTokenSource();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly Queue<byte[]> received = new Queue<byte[]>();
        private bool finished;

        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        /// <summary>
        /// Takes only a URL; the package also has constructors that take request headers or
        /// subprotocols.
        /// </summary>
        public WebSocket(string url)
        {
            uri = new Uri(url);
        }

        public WebSocketState State
        {
            get
            {
                if (finished)
                {
                    return WebSocketState.Closed;
                }
                switch (socket.State)
                {
                    case System.Net.WebSockets.WebSocketState.None:
                    case System.Net.WebSockets.WebSocketState.Connecting:
                        return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.Open:
                        return WebSocketState.Open;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                    case System.Net.WebSockets.WebSocketState.CloseReceived:
                        return WebSocketState.Closing;
                    default:
                        return WebSocketState.Closed;
                }
            }
        }

        // Connects, raises OnOpen, receives until the connection is over, then raises OnClose.
        // Never throws: a failure raises OnError and OnClose(Abnormal) once each. The events are
        // raised after plain awaits, so they run on the caller's SynchronizationContext if any.
        public async Task Connect()
        {
            WebSocketCloseCode code = WebSocketCloseCode.Abnormal;
            try
            {
                await socket.ConnectAsync(uri, connectCancel.Token);
                connectCancel.Token.ThrowIfCancellationRequested();
                OnOpen?.Invoke();
                code = await ReceiveLoop();
            }
            catch (OperationCanceledException) when (connectCancel.IsCancellationRequested)
            {
                // Close() was called while connecting: not an error.
                code = WebSocketCloseCode.Normal;
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);
            }
            finished = true;
            socket.Dispose();
            OnClose?.Invoke(code);
        }

        // Puts every whole message (text or binary) on the queue; raises no events itself.
        private async Task<WebSocketCloseCode> ReceiveLoop()
        {
            byte[] buffer = new byte[64 * 1024];
            MemoryStream message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(
                    new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Answer the server's close, unless Close() already sent ours.
                    await sendLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "",
                                CancellationToken.None).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        sendLock.Release();
                    }
                    int status = result.CloseStatus.HasValue
                        ? (int)result.CloseStatus.Value
                        : (int)WebSocketCloseCode.NoStatus;
                    return (WebSocketCloseCode)status;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    lock (received)
                    {
                        received.Enqueue(message.ToArray());
                    }
                    message.SetLength(0);
                }
            }
        }

        // Raises OnMessage for every message received since the last call.
        public void DispatchMessageQueue()
        {
            byte[][] messages;
            lock (received)
            {
                if (received.Count == 0)
                {
                    return;
                }
                messages = received.ToArray();
                received.Clear();
            }
            foreach (byte[] data in messages)
            {
                OnMessage?.Invoke(data);
            }
        }

        // Sends a text frame; sends are serialized. Does nothing unless open.
        public async Task SendText(string message)
        {
            if (State != WebSocketState.Open)
            {
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            await sendLock.WaitAsync();
            try
            {
                if (State == WebSocketState.Open)
                {
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text,
                        true, CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);
            }
            finally
            {
                sendLock.Release();
            }
        }

        // Starts a normal closure; OnClose is raised by Connect when the connection is over.
        // Does nothing on a socket that is already closing or closed.
        public async Task Close()
        {
            WebSocketState state = State;
            if (state == WebSocketState.Connecting)
            {
                connectCancel.Cancel();
                return;
            }
            if (state != WebSocketState.Open)
            {
                return;
            }
            await sendLock.WaitAsync();
            try
            {
                if (State == WebSocketState.Open)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "",
                        CancellationToken.None);
                }
            }
            catch (Exception)
            {
                // The receive loop sees the broken connection and ends Connect.
            }
            finally
            {
                sendLock.Release();
            }
        }
    }
}
