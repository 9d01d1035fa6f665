/*
 * Keeps a WebSocket connection from the plugin to a server and reconnects after failures. Start
 * launches one background loop that connects, registers the character, then runs two jobs on the
 * same socket: a receive job and a telemetry job that sends a snapshot every five seconds. The
 * receive job passes "share_" messages to OnServerMessage and commands for this character to
 * OnServerCommand. The public Send methods serialize a message and send it through
 * SendEncodedAsync on the socket in _ws. A lock makes those sends run one at a time, and a failed
 * send tears the socket down, which leads the loop to reconnect.
 */
using Decal.Adapter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mag.Shared;   // for full_inventory MyWorldObject list
using MosswartMassacre;

namespace MosswartMassacre
{
    public static class WebSocket
    {
        /// <summary>
        /// Built again on every access, so a changed WebSocketUrl takes effect on the next connect.
        /// When PluginSettings.Instance is null, the URL of a freshly constructed default
        /// PluginSettings is used.
        /// </summary>
        private static Uri WsEndpoint => new Uri(PluginSettings.Instance?.WebSocketUrl ?? new PluginSettings().WebSocketUrl);
        /// <summary>
        /// Sent as the X-Plugin-Secret request header on every connection attempt.
        /// </summary>
        private const string SharedSecret = "your_shared_secret";
        /// <summary>
        /// Set again on each successful connect, in the form character name, then a yyyyMMdd-HHmmss
        /// UTC stamp.
        /// </summary>
        private static string SessionId = "";
        /// <summary>
        /// Seconds between telemetry sends; also the cancellable delay in the telemetry loop.
        /// </summary>
        private const int IntervalSec = 5;
        /// <summary>
        /// Both collaborators are optional: every use goes through ?. or ??, so a missing logger
        /// drops log lines and missing stats give zeros.
        /// </summary>
        private static IPluginLogger _logger;
        private static IGameStats _gameStats;

        // Events
        public static event Action<CommandEnvelope> OnServerCommand;
        /// <summary>
        /// Receives the raw JSON text, not a parsed object. Both events are raised on a thread-pool
        /// thread from the receive job, not on the thread that called Start.
        /// </summary>
        public static event Action<string> OnServerMessage;

        // Set by plugin before Start()
        public static void SetLogger(IPluginLogger logger) => _logger = logger;
        public static void SetGameStats(IGameStats gameStats) => _gameStats = gameStats;

        /// <summary>
        /// The socket of the current connection. The connect loop sets it, senders read it, and it
        /// is cleared only while it still points at the socket being torn down.
        /// </summary>
        private static ClientWebSocket _ws;
        private static CancellationTokenSource _cts;
        /// <summary>
        /// ClientWebSocket allows only one send at a time. Telemetry and the public Send methods
        /// can run at once, so every send takes this lock.
        /// </summary>
        private static readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards Start and Stop against repeats and is checked by the connect loop before each
        /// retry.
        /// </summary>
        private static bool _enabled;

        public static void Start()
        {
            // A second Start while already enabled does nothing, so only one connect loop runs.
            if (_enabled) return;
            _enabled = true;
            _cts = new CancellationTokenSource();
            _logger?.Log($"[WebSocket] connecting…");
            // Fire and forget: errors inside the loop are logged there and never reach the caller.
            _ = Task.Run(ConnectAndLoopAsync);
        }

        /// <summary>Stop plugin WebSocket communications.</summary>
        public static void Stop()
        {
            if (!_enabled) return;
            _enabled = false;
            // Cancelling ends pending connects, receives and the telemetry delay. Aborting the
            // socket ends any send or receive that is already waiting on the network.
            _cts.Cancel();
            _ws?.Abort();
            _ws?.Dispose();
            _ws = null;
            _logger?.Log($"[WebSocket] DISABLED");
        }

        /// <summary>
        /// Manages the WebSocket connection lifecycle with automatic reconnection.
        /// Establishes connection, starts receive and send loops, and handles cleanup.
        /// </summary>
        private static async Task ConnectAndLoopAsync()
        {
            // This loop's own token source and socket: after a Stop and a new Start the static
            // ones belong to the new loop, so this one ends and leaves them alone.
            var cts = _cts;
            // Keep retrying until disabled
            while (_enabled && !cts.IsCancellationRequested)
            {
                // A new socket for each attempt. The finally block below disposes exactly this
                // one.
                ClientWebSocket ws = null;
                try
                {
                    // Published to _ws before connecting, so SendEncodedAsync can use it once it
                    // is Open. Until then, sends are dropped by the state check.
                    _ws = ws = new ClientWebSocket();
                    ws.Options.SetRequestHeader("X-Plugin-Secret", SharedSecret);
                    // If Stop cancels the token here, the OperationCanceledException exits the
                    // retry loop through the catch below.
                    await ws.ConnectAsync(WsEndpoint, cts.Token);
                    _logger?.Log($"[WebSocket] CONNECTED");

                    SessionId =
                        $"{CoreManager.Current.CharacterFilter.Name}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";

                    // register
                    var reg = JsonConvert.SerializeObject(new
                    {
                        type = "register",
                        player_name = CoreManager.Current.CharacterFilter.Name
                    });
                    // The register message is sent before any telemetry. If it fails,
                    // SendEncodedAsync aborts the socket without throwing, so both loops see a
                    // non-Open state and a reconnect follows.
                    await SendEncodedAsync(reg, cts.Token);
                    _logger?.Log($"[WebSocket] REGISTERED");

                    // RECEIVE LOOP
                    var buffer = new byte[4096];
                    // Runs alongside the telemetry loop on the same socket. That is allowed
                    // because there is only one receiver, and sends go through _sendLock.
                    var receiveTask = Task.Run(async () =>
                    {
                        while (ws.State == WebSocketState.Open && !cts.Token.IsCancellationRequested)
                        {
                            WebSocketReceiveResult res;
                            try
                            {
                                // Each call fills the shared 4096-byte buffer from the start. Only
                                // the first res.Count bytes are decoded below.
                                res = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                            }
                            catch (OperationCanceledException) { break; }
                            catch (Exception ex)
                            {
                                _logger?.Log($"[WebSocket] receive error: {ex.Message}");
                                break;
                            }

                            // A close frame from the server ends receiving. The telemetry loop
                            // then stops when the socket state leaves Open.
                            if (res.MessageType == WebSocketMessageType.Close)
                                break;

                            var jsonText = Encoding.UTF8.GetString(buffer, 0, res.Count).Trim();

                            // Discriminate server push types before trying to deserialize
                            // as CommandEnvelope.
                            JObject root = null;
                            try
                            {
                                // Text that is not a JSON object is skipped, and receiving goes
                                // on.
                                root = JObject.Parse(jsonText);
                            }
                            catch (JsonException)
                            {
                                continue;
                            }
                            var msgType = (string)root["type"];
                            // Messages whose type starts with "share_" go only to OnServerMessage
                            // and are never treated as commands. A type of "share_vitals" is one
                            // example. Handler exceptions are logged so one bad handler cannot
                            // stop receiving.
                            if (!string.IsNullOrEmpty(msgType) && msgType.StartsWith("share_"))
                            {
                                try { OnServerMessage?.Invoke(jsonText); }
                                catch (Exception ex) { _logger?.Log($"[WebSocket] OnServerMessage error: {ex.Message}"); }
                                continue;
                            }

                            CommandEnvelope env;
                            try
                            {
                                // Every other message is read as a CommandEnvelope. It is raised
                                // only when player_name matches the current character name
                                // ignoring case, so "bob" matches a character named Bob. Messages
                                // for other characters are dropped silently.
                                env = root.ToObject<CommandEnvelope>();
                            }
                            catch (JsonException) { continue; }

                            if (env != null
                                && string.Equals(env.PlayerName, CoreManager.Current.CharacterFilter.Name,
                                                 StringComparison.OrdinalIgnoreCase))
                            {
                                try { OnServerCommand?.Invoke(env); }
                                catch (Exception ex) { _logger?.Log($"[WebSocket] OnServerCommand error: {ex.Message}"); }
                            }
                        }
                        return;
                    });

                    // TELEMETRY LOOP
                    _logger?.Log($"[WebSocket] Starting telemetry loop");
                    // Sends one telemetry payload, then waits IntervalSec. It stops when the
                    // socket is no longer Open or the token is cancelled.
                    while (ws.State == WebSocketState.Open && !cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // Any exception here also ends the loop, including one thrown while
                            // building the payload. It is then handled like a lost connection.
                            string json = BuildPayloadJson();
                            await SendEncodedAsync(json, cts.Token);
                        }
                        catch (Exception ex)
                        {
                            _logger?.Log($"[WebSocket] Telemetry failed: {ex.Message}");
                            // Connection lost, will trigger reconnect via outer loop
                            break;
                        }

                        // wait 5s or until cancelled
                        try { await Task.Delay(TimeSpan.FromSeconds(IntervalSec), cts.Token); }
                        catch (OperationCanceledException) { _logger?.Log($"[WebSocket] Telemetry loop cancelled"); break; }
                    }

                    // The receive task is awaited after this, so cleanup in finally never disposes
                    // a socket that the receive job is still reading.
                    _logger?.Log($"[WebSocket] Telemetry loop ended - State: {ws?.State}, Cancelled: {cts.Token.IsCancellationRequested}");
                    // wait for receive loop to end
                    await receiveTask;
                }
                catch (OperationCanceledException) 
                { 
                    // Only cancellation, which comes from Stop, leaves the retry loop without
                    // waiting to reconnect.
                    _logger?.Log($"[WebSocket] Connection cancelled"); 
                    break; 
                }
                catch (Exception ex)
                {
                    // Connect failures and other errors are logged here, and the loop continues to
                    // the retry delay.
                    _logger?.Log($"[WebSocket] Connection error: {ex.Message}");
                    // drop through to retry sleep below
                }
                finally
                {
                    var finalState = ws?.State.ToString() ?? "null";
                    _logger?.Log($"[WebSocket] Cleaning up connection - Final state: {finalState}");
                    // On the error path the receive job may still be running. Aborting makes its
                    // ReceiveAsync fail, and that job then ends.
                    ws?.Abort();
                    ws?.Dispose();
                    // Clears _ws only if it still holds this socket. A socket set by a newer Start
                    // after a Stop is left in place.
                    Interlocked.CompareExchange(ref _ws, null, ws);
                }

                // If we're toggled off, the loop ends; otherwise reconnect after a brief backoff
                if (_enabled)
                {
                    _logger?.Log($"[WebSocket] Reconnecting in 2 seconds...");
                    // A fixed 2-second pause that Stop cannot shorten. The while condition then
                    // checks _enabled and this loop's token again.
                    try { await Task.Delay(2000, CancellationToken.None); } catch { }
                }
            }
        }

        #region generic helpers
        /// <summary>
        /// Encodes text to UTF-8 bytes and sends via WebSocket.
        /// Thread-safe with semaphore locking to prevent concurrent sends.
        /// </summary>
        private static async Task SendEncodedAsync(string text, CancellationToken token)
        {
            // This wait is outside the try, so a cancelled wait throws before the lock is held and
            // finally never releases a lock it did not take.
            await _sendLock.WaitAsync(token);
            // The socket this send uses; a reconnect may put a new one in _ws meanwhile.
            var ws = _ws;
            try
            {
                // With no open socket the message is dropped silently. Callers get no error and no
                // retry, so any message sent while disconnected is lost.
                if (ws == null || ws.State != WebSocketState.Open)
                {
                    return; // Don't log on every attempt, reduces spam
                }

                var bytes = Encoding.UTF8.GetBytes(text);
                // The whole text goes as a single Text frame with endOfMessage set to true.
                await ws.SendAsync(new ArraySegment<byte>(bytes),
                                    WebSocketMessageType.Text, true, token);
                // Success - no logging to reduce spam
            }
            catch (Exception ex)
            {
                // Send errors are not rethrown. Callers always complete normally, and the failure
                // shows only through the socket being torn down.
                _logger?.Log($"[WebSocket] Send error: {ex.Message}");
                // After a failed send the socket is torn down, so the telemetry loop's state check
                // fails and a reconnect follows. A newer socket in _ws is left alone.
                ws.Abort();
                ws.Dispose();
                Interlocked.CompareExchange(ref _ws, null, ws);
                return;
            }
            finally
            {
                // Released on every path that acquired the lock, including the early return for a
                // closed socket.
                _sendLock.Release();
            }
        }
        #endregion
        #region Chat
        /// <summary>
        /// Like every public sender below, it passes CancellationToken.None. The call therefore
        /// waits for _sendLock for as long as it takes, even after Stop, and then drops the message
        /// if the socket is gone.
        /// </summary>
        public static async Task SendChatTextAsync(int colorIndex, string chatText)
        {
            var json = JsonConvert.SerializeObject(new
            {
                type = "chat",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                chat = chatText,
                colorIndex = colorIndex
            });

            // Send it straight through
            await WebSocket.SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion
        #region Spawn
        /// <summary>
        /// The coordinates are forwarded as the caller's strings, without parsing.
        /// </summary>
        public static async Task SendSpawnAsync(
            string nsCoord, string ewCoord, string zCoord, string monster)
        {
            var json = JsonConvert.SerializeObject(new
            {
                type = "spawn",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                monster = monster,
                ns = nsCoord,
                ew = ewCoord,
                z = zCoord
            });
            // Timestamps in these messages use the "o" round-trip format of UTC time.
            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion
        #region Portal
        public static async Task SendPortalAsync(
            string nsCoord, string ewCoord, string zCoord, string portalName)
        {
            var json = JsonConvert.SerializeObject(new
            {
                type = "portal",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                portal = portalName,
                ns = nsCoord,
                ew = ewCoord,
                z = zCoord
            });

            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion
        #region Rare
        public static async Task SendRareAsync(string rare)
        {
            // Unlike spawn and portal, the position comes from Coordinates.Me at send time, not
            // from the caller.
            var c = Coordinates.Me;
            var json = JsonConvert.SerializeObject(new
            {
                type = "rare",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                rare,
                ew = c.EW,
                ns = c.NS,
                z = c.Z
            });
            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion
        #region Shared Inventory
        /// <summary>
        /// item_count is taken from the list itself. A null list would throw here before anything
        /// is sent.
        /// </summary>
        public static async Task SendFullInventoryAsync(List<MyWorldObject> inventory)
        {
            var json = JsonConvert.SerializeObject(new
            {
                type = "full_inventory",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                item_count = inventory.Count,
                items = inventory
            });
            await SendEncodedAsync(json, CancellationToken.None);
        }

        /// <summary>
        /// Add and update deltas carry the whole serialized item under "item".
        /// </summary>
        public static async Task SendInventoryDeltaAsync(string action, MyWorldObject item)
        {
            var json = JsonConvert.SerializeObject(new
            {
                type = "inventory_delta",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                action,
                item
            });
            await SendEncodedAsync(json, CancellationToken.None);
        }

        /// <summary>
        /// Shares the inventory_delta type, but sends only itemId, with action fixed to "remove".
        /// </summary>
        public static async Task SendInventoryRemoveAsync(int itemId)
        {
            var json = JsonConvert.SerializeObject(new
            {
                type = "inventory_delta",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                action = "remove",
                itemId
            });
            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion
        #region Vitals Sharing
        /// <summary>
        /// No type, player or timestamp is added here. The caller's object is serialized as it is
        /// and forms the whole message.
        /// </summary>
        public static async Task SendVitalsAsync(object vitalsData)
        {
            var json = JsonConvert.SerializeObject(vitalsData);
            await SendEncodedAsync(json, CancellationToken.None);
        }

        /// <summary>
        /// Same pass-through as SendVitalsAsync: the message shape is set entirely by the payload
        /// object.
        /// </summary>
        public static async Task SendVitalShareAsync(object payload)
        {
            var json = JsonConvert.SerializeObject(payload);
            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion
        #region Character Stats Sharing
        /// <summary>
        /// Also a pass-through; the caller's object decides every field of the message.
        /// </summary>
        public static async Task SendCharacterStatsAsync(object statsData)
        {
            var json = JsonConvert.SerializeObject(statsData);
            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion

        #region Equipment Cantrip State
        /// <summary>
        /// Sends an equipment_cantrip_state message with the given
        /// equipment items.
        /// </summary>
        public static async Task SendEquipmentCantripStateAsync(object[] items)
        {
            // items is serialized as it is, so each element's public properties set that element's
            // JSON shape.
            var json = JsonConvert.SerializeObject(new
            {
                type = "equipment_cantrip_state",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                items,
            });
            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion

        /// <summary>
        /// The text is already JSON and is sent unchanged. Nothing checks that it is valid.
        /// </summary>
        public static async Task SendNearbyObjectsAsync(string json)
        {
            await SendEncodedAsync(json, CancellationToken.None);
        }

        /// <summary>
        /// Same unchanged send as SendNearbyObjectsAsync.
        /// </summary>
        public static async Task SendDungeonMapAsync(string json)
        {
            await SendEncodedAsync(json, CancellationToken.None);
        }

        #region Quest Alerts
        public static async Task SendQuestDataAsync(string questName, string countdown)
        {
            // countdown is passed through as a string, not converted to a time.
            var json = JsonConvert.SerializeObject(new
            {
                type = "quest",
                ts = DateTime.UtcNow.ToString("o"),
                player = CoreManager.Current.CharacterFilter.Name,
                quest = questName,         // Send the full QuestName
                countdown = countdown      // Send the raw countdown string
            });
            await SendEncodedAsync(json, CancellationToken.None);
        }
        #endregion

        /// <summary>
        /// Called once per telemetry tick. An exception from any source used here ends the
        /// telemetry loop and causes a reconnect.
        /// </summary>
        private static string BuildPayloadJson()
        {
            var metaState = VtankControl.VtGetMetaState();
            var telemetry = new ClientTelemetry();
            var c = Coordinates.Me;

            // Kills and coordinates are numbers, while kills_per_hour, the death counts and
            // prismatic_taper are sent as strings. For example, 12.6 kills per hour becomes "13"
            // with F0. total_time uses dd.hh:mm:ss, so 1 day 2 h 3 m 4 s becomes "01.02:03:04".
            // With no stats object the start time falls back to now, which gives about
            // "00.00:00:00".
            var payload = new
            {
                type = "telemetry",
                player_name = CoreManager.Current.CharacterFilter.Name,
                character_tag = _gameStats?.CharTag ?? "",
                session_id = SessionInfo.GuidString,
                ts = DateTime.UtcNow.ToString("o"),

                ew = c.EW,
                ns = c.NS,
                z = c.Z,

                kills = (_gameStats?.TotalKills ?? 0),
                kills_per_hour = (_gameStats?.KillsPerHour ?? 0).ToString("F0"),
                total_time = (DateTime.Now - (_gameStats?.StatsStartTime ?? DateTime.Now)).ToString(@"dd\.hh\:mm\:ss"),
                deaths = (_gameStats?.SessionDeaths ?? 0).ToString(),
                total_deaths = (_gameStats?.TotalDeaths ?? 0).ToString(),
                prismatic_taper = (_gameStats?.CachedPrismaticCount ?? 0).ToString(),
                vt_state = metaState,
                memory = telemetry.MemoryBytes,
                cpu = telemetry.GetCpuUsage(sampleMs: 500),
                handles = telemetry.HandleCount
            };

            // session_id comes from SessionInfo.GuidString, not from the SessionId field set on
            // connect.
            return JsonConvert.SerializeObject(payload);
        }
    }
}
