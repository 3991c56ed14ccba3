using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using NativeWebSocket;
using DigitalHuman.App;

namespace DigitalHuman.Network
{
    /// <summary>
    /// WebSocket client connecting to Electron shell.
    /// Handles message routing and reconnection.
    /// </summary>
    public class WebSocketClient : MonoBehaviour
    {
        private WebSocket ws;
        private string serverUrl;

        /// <summary>Called when JSON message is received on text channel.</summary>
        public event Action<string> OnMessageReceived;

        /// <summary>Called when binary file data is received (VRM / VRMA).</summary>
        public event Action<byte[]> OnBinaryVrmReceived;

        public bool IsConnected => ws != null && ws.State == WebSocketState.Open;

        /// <summary>Connect to the Electron WebSocket server.</summary>
        public async void Connect(string url)
        {
            serverUrl = url;
            await ConnectInternal();
        }

        private async Task ConnectInternal()
        {
            if (ws != null)
            {
                var closing = ws;
                ws = null;
                await closing.Close();
            }

            // A fresh socket is built on every attempt, so the handlers below are bound to this
            // instance only; the previous one is closed first so two sockets never stay open
            // together, and is no longer current when its close arrives.
            ws = new WebSocket(serverUrl);
            var socket = ws;

            ws.OnOpen += () =>
            {
                Debug.Log("[WS] Connected to Electron");
                SendMessage(new WSOutMessage("ready", new ReadyPayload { version = "1.0" }));
            };

            ws.OnMessage += (bytes) =>
            {
                // Binary frame — VRM or VRMA file transfer
                if (bytes.Length > 4
                    && bytes[0] == (byte)'D'
                    && bytes[1] == (byte)'V'
                    && bytes[2] == (byte)'R'
                    && bytes[3] == (byte)'M')
                {
                    // The four marker bytes are stripped; a frame of exactly four bytes fails the
                    // length check and falls through to text parsing.
                    byte[] data = new byte[bytes.Length - 4];
                    Array.Copy(bytes, 4, data, 0, data.Length);
                    Debug.Log($"[WS] Received binary VRM: {data.Length} bytes");
                    OnBinaryVrmReceived?.Invoke(data);
                    return;
                }

                // Text JSON message
                var msg = System.Text.Encoding.UTF8.GetString(bytes);
                try
                {
                    // A ping is answered here and never reaches OnMessageReceived; any parse
                    // exception is logged and the message is dropped.
                    var type = WSMessageParser.ParseType(msg);
                    if (type == "ping")
                    {
                        SendMessage(new WSOutMessage("pong", null));
                        return;
                    }
                    OnMessageReceived?.Invoke(msg);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[WS] Parse error: {e.Message}\nJSON: {msg}");
                }
            };

            // Reconnects after every close of the current socket, until OnDestroy clears
            // shouldReconnect; a socket that ConnectInternal has replaced does not reconnect.
            ws.OnClose += (code) =>
            {
                Debug.Log($"[WS] Disconnected: {code}");
                if (shouldReconnect && ws == socket)
                    StartCoroutine(ReconnectCoroutine());
            };

            ws.OnError += (error) =>
            {
                Debug.LogError($"[WS] Error: {error}");
            };

            try
            {
                // A failed connect schedules another attempt after reconnectDelay, so retries
                // repeat every 2 seconds with no limit.
                await ws.Connect();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[WS] Connection failed: {e.Message}");
                if (shouldReconnect)
                    StartCoroutine(ReconnectCoroutine());
            }
        }

        private IEnumerator ReconnectCoroutine()
        {
            yield return new WaitForSeconds(reconnectDelay);
            Debug.Log("[WS] Attempting reconnect...");
            // The task is not awaited; exceptions from the attempt are caught inside
            // ConnectInternal.
            ConnectInternal();
        }

        private bool shouldReconnect = true;
        private float reconnectDelay = 2f;

        /// <summary>Send a JSON-serialized WSOutMessage to Electron.</summary>
        public async void SendMessage(WSOutMessage message)
        {
            // Messages sent while not open are silently discarded, not queued.
            if (ws?.State != WebSocketState.Open) return;
            var json = JsonUtility.ToJson(message);
            await ws.SendText(json);
        }

        /// <summary>Send a raw JSON string (for messages with nested payload).</summary>
        public async void SendRaw(string json)
        {
            if (ws?.State != WebSocketState.Open) return;
            await ws.SendText(json);
        }

        void Update()
        {
            // Queued socket events are raised only from here, so the handlers above run on the
            // main thread, once per frame.
            ws?.DispatchMessageQueue();
        }

        async void OnDestroy()
        {
            // Cleared before closing so the resulting OnClose does not start a reconnect on a
            // destroyed object.
            shouldReconnect = false;
            if (ws != null)
                await ws.Close();
        }
    }

    [Serializable]
    public class AvatarCenterCommand
    {
        public float scale;
    }

    [Serializable]
    public class VrmaPayload
    {
        public string path;
        public bool loop;
    }

    [Serializable]
    public class AvatarRelativePosCommand
    {
        public float x;
        public float y;
        public float scale;
    }
}
