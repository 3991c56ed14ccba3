// Stand-in for the Electron desktop shell's WebSocket server: serves one player connection at a
// time over System.Net.HttpListener, records its text messages and sends it text / binary frames.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElectronShell
{
    public class ShellServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentQueue<Frame> outbox = new ConcurrentQueue<Frame>();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private WebSocket socket;

        // Every text message from the player, in order.
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        // Raised on a pool thread for each text message from the player.
        public event Action<string> TextReceived;

        public ShellServer(string prefix = "http://localhost:9001/")
        {
            listener.Prefixes.Add(prefix);
        }

        public bool IsConnected
        {
            get
            {
                WebSocket s = socket;
                return s != null && s.State == WebSocketState.Open;
            }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        // Sent now if a player is connected, else once one connects.
        public void SendText(string text)
        {
            outbox.Enqueue(new Frame(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(text)));
            _ = Flush();
        }

        public void SendBinary(byte[] data)
        {
            outbox.Enqueue(new Frame(WebSocketMessageType.Binary, data));
            _ = Flush();
        }

        public void Dispose()
        {
            WebSocket s = Interlocked.Exchange(ref socket, null);
            if (s != null)
            {
                CloseSocket(s).Wait(1000);
                s.Abort();
            }
            listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                WebSocket accepted;
                try
                {
                    accepted = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
                }
                catch (Exception)
                {
                    continue;
                }
                // A newer player connection replaces the older one.
                WebSocket old = Interlocked.Exchange(ref socket, accepted);
                if (old != null)
                {
                    _ = CloseSocket(old);
                }
                _ = ReceiveLoop(accepted);
                _ = Flush();
            }
        }

        private async Task ReceiveLoop(WebSocket s)
        {
            byte[] buffer = new byte[64 * 1024];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await s.ReceiveAsync(
                        new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await CloseSocket(s).ConfigureAwait(false);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        Received.Enqueue(text);
                        TextReceived?.Invoke(text);
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception)
            {
                s.Abort();
            }
        }

        // Sends the queued frames in order while a player is connected; a frame is dropped from
        // the queue only once sent.
        private async Task Flush()
        {
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                WebSocket s = socket;
                while (s != null && s.State == WebSocketState.Open && outbox.TryPeek(out Frame frame))
                {
                    await s.SendAsync(new ArraySegment<byte>(frame.Data), frame.Type, true,
                        CancellationToken.None).ConfigureAwait(false);
                    outbox.TryDequeue(out _);
                }
            }
            catch (Exception)
            {
                // The connection broke; the frame stays queued for the next player.
            }
            finally
            {
                sendLock.Release();
            }
        }

        // Sends (or answers) the close frame, giving up after a second.
        private async Task CloseSocket(WebSocket s)
        {
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (s.State == WebSocketState.Open || s.State == WebSocketState.CloseReceived)
                {
                    using (CancellationTokenSource timeout = new CancellationTokenSource(1000))
                    {
                        await s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                s.Abort();
            }
            finally
            {
                sendLock.Release();
            }
        }

        private class Frame
        {
            public readonly WebSocketMessageType Type;
            public readonly byte[] Data;

            public Frame(WebSocketMessageType type, byte[] data)
            {
                Type = type;
                Data = data;
            }
        }
    }
}
