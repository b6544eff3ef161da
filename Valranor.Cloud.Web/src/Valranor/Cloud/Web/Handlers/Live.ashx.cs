/*
 * Accepts WebSocket upgrades and serves each connection with a loop that reads one complete
 * message, treats it as a JSON command and sends back a single text reply. Requests that are not
 * WebSocket upgrades get status 400. The session ID from the request items becomes the connection
 * state, is lowercased, and keys every subscribe and publish call to PubSubManager. Incoming
 * messages are capped at 1 MB. When the loop ends for any reason, the session's subscriptions for
 * this socket are removed and the socket and buffer stream are disposed.
 */
using System;
using System.IO;
using System.Text;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;
using Valranor.Cloud.Render;
using Valranor.Cloud.Web.Properties;
using System.Drawing.Drawing2D;
using Valranor.Cloud.Web.Utilities;

namespace Valranor.Cloud.Web.Handlers
{
    using Resources = Valranor.Cloud.Web.Properties.Resources;

    public class Live : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            ConnectWebSocket(AppContext.Current);
        }

        public static void ConnectWebSocket(AppContext context)
        {
            if (context.IsWebSocketRequest)
            {
                context.SetExceptionHandler(AuthHelper.LogError);
                // The session ID is passed through as the state object and read back as a string
                // by ProcessWebSocket.
                context.AcceptWebSocket(ProcessWebSocket, context.Items["SessionID"]);
            }
            else
            {
                context.Response.StatusCode = 400;
            }
        }

        static async Task ProcessWebSocket(WebSocket ws, object state)
        {
            string sessionId = ((string)state).ToLowerInvariant();
            // The 4 KB buffer holds one receive chunk. Larger messages are put together in the
            // shared stream.
            byte[] buffer = new byte[4 * 1024];
            MemoryStream stream = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    // Empty the stream before each message so that bytes from the previous message
                    // do not prefix the next one.
                    stream.SetLength(0);
                    stream.Position = 0;
                    string body = await ReceiveTextMessage(ws, buffer, stream);
                    // A null body means the peer closed, the receive failed or the message was too
                    // large, so the loop stops.
                    if (body == null)
                    {
                        break;
                    }
                    string reply = await HandleCommand(sessionId, ws, body);
                    // The reply always goes out as one final UTF-8 text frame.
                    byte[] outBuf = new UTF8Encoding().GetBytes(reply);
                    await ws.SendAsync(new ArraySegment<byte>(outBuf), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                // Start the close handshake only if the socket is still open or the peer has begun
                // closing.
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by the WebSocketHandler", CancellationToken.None);
                }
            }
            catch (SystemException e)
            {
                AuthHelper.LogError(e);
            }
            finally
            {
                // This runs on every exit path, including errors, so the subscriptions tied to
                // this session and socket are always dropped.
                PubSubManager.UnsubscribeFromAll(sessionId, ws);
                ws.Dispose();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Reads chunks into the stream until EndOfMessage. Text is decoded as UTF-8 and binary is
        /// returned as base64, so both reach HandleCommand as strings.
        /// </summary>
        static async Task<string> ReceiveTextMessage(WebSocket socket, byte[] buffer, MemoryStream stream)
        {
            while (true)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                }
                catch
                {
                    // Any receive exception is reported as null, the same as a close.
                    return null;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                    {
                        // Answers the peer's close frame so the close handshake can complete.
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    }
                    return null;
                }
                else
                {
                    // Keep receiving message in stream
                    if (stream.Length + result.Count > 1024 * 1024)
                    {
                        string body = string.Format(Resources.RequestExceededLimitMB, 1);
                        await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, body, CancellationToken.None);
                        return null;
                    }
                    stream.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        stream.Position = 0;
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // The reader is told to leave the stream open, because the stream is
                            // reused for later messages and disposed only in ProcessWebSocket.
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
                            {
                                return await reader.ReadToEndAsync();
                            }
                        }
                        else
                        {
                            return System.Convert.ToBase64String(stream.ToArray());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first JSON key picks the action and its value is the argument. For example,
        /// {"subscribe":["a","b"]} replies "Successfully subscribed to 2 channels."
        /// </summary>
        static async Task<string> HandleCommand(string sessionId, WebSocket socket, string body)
        {
            string reply = null;
            string action, json;
            JsonStringUtility.GetFirstKeyValue(body, out action, out json);
            if (string.Equals("subscribe", action, StringComparison.OrdinalIgnoreCase))
            {
                string[] channels = JsonStringUtility.GetStringArray(json);
                PubSubManager.Subscribe(sessionId, socket, channels);
                reply = string.Concat("Successfully subscribed to ", channels.Length, " channels.");
            }
            else if (string.Equals("publish", action, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("broadcast", action, StringComparison.OrdinalIgnoreCase))
            {
                // "publish" and "broadcast" are synonyms. Both pass the key's value and the whole
                // body, and the reply reports the count that is returned.
                int count = await PubSubManager.Broadcast(sessionId, json, body);
                reply = string.Concat("Messaged sent to ", count, " listeners.");
            }
            else
            {
                // Unknown actions still get a reply, and the connection stays open.
                reply = "Invalid command";
            }
            return reply;
        }

    }
}
