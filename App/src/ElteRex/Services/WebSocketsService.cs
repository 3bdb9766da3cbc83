/*
 * Keeps a process-wide registry of accepted WebSockets and sends JSON envelopes to them. API
 * accepts an upgrade, registers the socket with Add, sends two greeting envelopes, then
 * reassembles incoming frames into messages, decodes each into a WsEnvelope and answers it through
 * HandleMessageAsync until the peer closes or the request is cancelled; its finally block aborts
 * the socket and calls Remove. HttpPublishAPI builds an envelope from a request body or query
 * string and passes it to Publish, which writes one text frame to each registered socket that is
 * open. Add, Remove, Count, Publish and CloseAll all share the one concurrent dictionary.
 */
using ElteRex.Proxy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElteRex.Services
{
    public static class WebSocketsService
    {
        // ---- In‑memory connection registry ---------------------------------
        private static readonly ConcurrentDictionary<Guid, (Guid id, WebSocket sock, DateTime since)>
            _conns = new();

        /// <summary>
        /// Keys each socket by a new random Guid, which is stored both as the key and inside the
        /// tuple with the UTC registration time; the caller must keep the returned id to call
        /// Remove later.
        /// </summary>
        public static Guid Add(WebSocket ws)
        {
            var id = Guid.NewGuid();
            _conns[id] = (id, ws, DateTime.UtcNow);
            return id;
        }

        /// <summary>
        /// An unknown or already removed id is ignored, and the socket itself is not closed here.
        /// </summary>
        public static void Remove(Guid id) => _conns.TryRemove(id, out _);

        /// <summary>Returns the count of currently tracked connections.</summary>
        public static int Count => _conns.Count;

        // ---- Broadcast helpers ------------------------------------------------
        /// <summary>Send a text frame to every open socket.</summary>
        public static async Task Publish(WsEnvelope msg, CancellationToken ct = default)
        {
            // The envelope is encoded once, and the same byte array is reused for every socket.
            var payload = Encoding.UTF8.GetBytes(WsJson.Encode(msg));
            // Enumerating a ConcurrentDictionary does not throw when Add or Remove run at the same
            // time; a socket added during the loop may or may not be reached.
            foreach (var (_, (_, sock, _)) in _conns)
            {
                if (sock.State != WebSocketState.Open) continue;
                try
                {
                    // Sends run one after another, so a slow client delays the rest; the empty
                    // catch keeps one failed socket from stopping delivery to the others.
                    await sock.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, ct);
                }
                catch { /* connection might have died mid‑send */ }
            }
        }
        /// <summary>
        /// Turns an arbitrary payload into a JsonElement before wrapping it in an envelope.
        /// </summary>
        public static async Task Publish(string type, string topic,
                            object payload,
                            CancellationToken ct = default)
        {
            JsonElement el;

            switch (payload)
            {
                // Already an element → just use it
                case JsonElement jel:
                    el = jel;
                    break;

                // Try to interpret the string as JSON; fall back to plain string
                case string s:
                    try
                    {
                        // A string that is valid JSON keeps its JSON kind: "42" becomes the number
                        // 42 and "{\"a\":1}" becomes an object.
                        el = JsonSerializer.Deserialize<JsonElement>(s);
                    }
                    catch
                    {
                        // Text that is not valid JSON, such as hello, is serialized first, so it
                        // becomes the JSON string "hello".
                        el = JsonDocument.Parse(JsonSerializer.Serialize(s)).RootElement;
                    }
                    break;

                // Anything else → serialize whole object
                default:
                    // A null payload matches neither typed case and lands here, where it is
                    // serialized to a JSON null element.
                    el = JsonDocument.Parse(JsonSerializer.Serialize(payload)).RootElement;
                    break;
            }

            var env = new WsEnvelope
            {
                Type = type,
                Topic = topic,
                Payload = el
            };

            await Publish(env, ct);
        }

        /// <summary>Force‑close all sockets.</summary>
        public static async Task CloseAll(CancellationToken ct = default)
        {
            foreach (var (_, (_, sock, _)) in _conns)
            {
                try
                {
                    // CloseReceived is included because the peer has already sent its close frame,
                    // and CloseAsync completes that handshake.
                    if (sock.State == WebSocketState.Open || sock.State == WebSocketState.CloseReceived)
                        await sock.CloseAsync(WebSocketCloseStatus.NormalClosure,
                                              "Bridge shutting down", ct);
                }
                catch { /* ignore */ }
            }
            // The registry is cleared after the loop; when each API call later runs its finally
            // block, its Remove finds nothing and does nothing.
            _conns.Clear();
        }

        // ---- HTTP endpoint(s) -------------------------------------------------

        /// <summary>
        /// WebSocket endpoint: accepts the socket, sends a welcome and status,
        /// then answers each incoming envelope until the socket closes.
        /// </summary>
        public static async Task API([AsParameters] FenvaNo.Services.ApiContext ctx)
        {
            ctx.Log.LogInformation(ya.yy.XO(), ctx.Http.Request.Path,
                                   ctx.Http.Request.QueryString);

            // Plain HTTP requests get status 400 and a short body, and no socket is registered.
            if (!ctx.Http.WebSockets.IsWebSocketRequest)
            {
                ctx.Http.Response.StatusCode = 400;
                await ctx.Http.Response.WriteAsync(ya.yy.Xo(), ctx.Ct);
                return;
            }

            // The using declaration disposes the socket when the method returns, after the finally
            // block below has aborted it.
            using var ws = await ctx.Http.WebSockets.AcceptWebSocketAsync();
            // The socket is registered before the greeting, so a concurrent Publish can already
            // reach it.
            var id = Add(ws);
            Log.Information(ya.yy.XP(), id);
            await SendWelcomeAsync(ctx, ws);

            // Messages larger than this 8192-byte buffer arrive over several receives and are
            // joined in the memory stream.
            var buffer = new byte[8192];

            try
            {
                using var ms = new MemoryStream();
                while (!ctx.Ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ctx.Ct);
                    // A close frame ends the loop without a close reply; the finally block aborts
                    // the socket instead.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Log.Information(ya.yy.Xp(), id);
                        break;
                    }
                    // For example, a 20,000-byte message is read as 8192, 8192 and 3616 bytes, and
                    // it is decoded only after the last read reports EndOfMessage.
                    ms.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    // ToArray copies only the bytes written so far, that is, up to the stream's
                    // length.
                    var json = Encoding.UTF8.GetString(ms.ToArray());
                    ms.Position = 0;

                    WsEnvelope? env = null;
                    // Only JsonException is caught, so a malformed message is logged and skipped
                    // and the connection stays open; a null result is skipped as well.
                    try { env = WsJson.Decode(json); }
                    catch (JsonException jx)
                    {
                        Log.Warning(jx, ya.yy.XQ());
                    }

                    if (env != null)
                        await HandleMessageAsync(ctx, ws, json, env);

                    // Truncating the stream means the next message starts empty instead of
                    // carrying leftover bytes from this one.
                    ms.SetLength(0);
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is handled here; any other exception passes on to the caller
                // after the finally block runs.
                Log.Warning(ya.yy.Xq(), id);
            }
            finally
            {
                Log.Information(ya.yy.XR(), id);
                try { ws.Abort(); } catch { }
                try { Remove(id); } catch { }
                // Logs the id together with the number of connections that remain after removal.
                Log.Information(ya.yy.Xr(), id, Count);
            }
        }

        /// <summary>HTTP entry point that publishes an envelope to every open socket.</summary>
        public static async Task HttpPublishAPI([AsParameters] FenvaNo.Services.ApiContext ctx)
        {
            WsEnvelope? env = null;

            // The two branches are chosen by comparing the request method with two values taken
            // from ya.yy.
            if (ctx.Http.Request.Method == ya.yy.Sf())
            {
                using var reader = new StreamReader(ctx.Http.Request.Body);
                var json = await reader.ReadToEndAsync();

                try
                {
                    env = WsJson.Decode(json);
                }
                catch (JsonException jx)
                {
                    // A body that fails to decode is logged in full, answered with status 400, and
                    // not published.
                    ctx.Log.LogError(jx, ya.yy.Xs(), json);

                    ctx.Http.Response.StatusCode = 400;
                    await ctx.Http.Response.WriteAsync(ya.yy.XT(), ctx.Ct);
                    return;
                }
            }
            else if (ctx.Http.Request.Method == ya.yy.lA())
            {
                // envelope fields taken from the query string
                var q = ctx.Http.Request.Query;
                // Each query field falls back to a ya.yy value when absent, and the payload always
                // becomes a JSON string; unlike the string overload of Publish, it is never parsed
                // as JSON.
                string type = q.TryGetValue(ya.yy.Er(), out var t) ? t.ToString() : ya.yy.aG();
                string topic = q.TryGetValue(ya.yy.Xt(), out var top) ? top.ToString() : ya.yy.B();
                string payload = q.TryGetValue(ya.yy.XU(), out var p) ? p.ToString() : ya.yy.B();

                env = new WsEnvelope { Type = type, Topic = topic };
                env.Payload = JsonDocument.Parse(JsonSerializer.Serialize(payload)).RootElement;
            }

            // The OK response is written only after Publish has finished its loop over every
            // socket.
            await Publish(env, ctx.Ct);
            await ProxyUtil.SendOkResponse(ctx.Http, ctx.Cfg, ya.yy.Xu(), ctx.Ct);
        }

        // ------------------------------------------------------------------ util
        private static async Task SendAsync([AsParameters] FenvaNo.Services.ApiContext ctx, WebSocket ws,
                                            WsEnvelope m)
        {
            var bytes = Encoding.UTF8.GetBytes(WsJson.Encode(m));

            // Sending to a socket that is not open is skipped silently, and send errors are
            // swallowed, so callers cannot tell whether the frame was delivered.
            if (ws.State != WebSocketState.Open) return;
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(bytes),
                                   WebSocketMessageType.Text, true, ctx.Ct);
            }
            catch { }
        }

        /// <summary>
        /// Sends two envelopes in order: a prefix followed by the current UTC time in round-trip
        /// "O" format, then the serialized result of StatusQuery.GetStatusInfo.
        /// </summary>
        private static async Task SendWelcomeAsync([AsParameters] FenvaNo.Services.ApiContext ctx, WebSocket ws)
        {
            // hello
            await SendAsync(ctx, ws, new WsEnvelope
            {
                Type = ya.yy.aG(),
                Topic = ya.yy.XV(),
                Payload = JsonDocument.Parse(
                            JsonSerializer.Serialize($"{ya.yy.Xv()}{DateTime.UtcNow:O}")
                          ).RootElement
            });

            // StatusQuery
            await SendAsync(ctx, ws,
                new WsEnvelope
                {
                    Type = ya.yy.aG(),
                    Topic = ya.yy.XW(),
                    Payload = JsonDocument
                                .Parse(
                                    JsonSerializer.Serialize(
                                        StatusQuery.GetStatusInfo(ctx.Http)
                                    )
                                )
                                .RootElement
                });
        }

        /// <summary>
        /// Produces exactly one reply for each decoded envelope: a status reply chosen by topic
        /// prefix, a timestamp reply when both topic prefix and type match, and otherwise a
        /// fallback that echoes the unknown topic.
        /// </summary>
        private static async Task HandleMessageAsync([AsParameters] FenvaNo.Services.ApiContext ctx, WebSocket ws,
                                   string rawJson, WsEnvelope env)
        {
            bool isOkResp = true;

            WsEnvelope? reply = null;

            /* ---------- status ---------------------------------------- */
            if (env.Topic.StartsWith(ya.yy.XW()))
            {
                // The reply topic is the status topic, with a suffix added only when the request
                // topic ends with a specific value.
                reply = new WsEnvelope
                {
                    Type = ya.yy.aG(),
                    Topic = ya.yy.XW() + (env.Topic.EndsWith(ya.yy.Xw()) ? ya.yy.XX() : ya.yy.B()),
                    Payload = JsonDocument
                                .Parse(
                                    JsonSerializer.Serialize(
                                        StatusQuery.GetStatusInfo(ctx.Http)
                                    )
                                )
                                .RootElement
                };

            }
            /* ---------- ping‑direct ----------------------------------- */
            else if (env.Topic.StartsWith(ya.yy.Xx()) && env.Type == ya.yy.XY())
            {
                // Clearing the flag keeps this exchange out of the information log below.
                isOkResp = false;
                reply = new WsEnvelope
                {
                    Type = ya.yy.Xy(),
                    Topic = env.Topic + ya.yy.XX(),
                    Payload = JsonDocument
                        .Parse(JsonSerializer.Serialize(DateTime.UtcNow.ToString(ya.yy.pZ())))
                        .RootElement
                };
            }
            /* ---------- fallback ultimo -------------------------------- */
            if (reply == null)
            {
                // The fallback payload is a ya.yy prefix joined to the request topic.
                reply = new WsEnvelope
                {
                    Type = ya.yy.eO(),
                    Topic = ya.yy.XZ(),
                    Payload = JsonDocument
                                 .Parse(JsonSerializer.Serialize(ya.yy.Xz() + env.Topic))
                                 .RootElement
                };
            }

            /* ---------- log level: NORMAL‑INFO for ✅, WARN for ❌ ------ */
            if (reply.Type == ya.yy.eO())
                isOkResp = true;

            if (isOkResp)
            {
                Log.Information(ya.yy.xA(), rawJson);
                // GetString works here because the fallback payload is always a JSON string.
                if (reply.Type == ya.yy.eO())                     // WARN  -> ❌ fallback
                    Log.Warning(ya.yy.xa(), reply.Payload.GetString());
            }

            // The reply goes back only to the socket that sent the message, never to the whole
            // registry.
            await SendAsync(ctx, ws, reply);
        }
    }
}
