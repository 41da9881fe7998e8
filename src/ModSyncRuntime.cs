/*
 * Runs a room-wide check that every player has the same mod manifest as the host, using Photon
 * events, and shows the results in the lobby. Tick runs once per frame. It polls the local
 * manifest collector and the transport, notices when the room is entered or left or the master
 * changes, and then runs the host path or the client path. The host path requests each remote
 * player's manifest, retries on timeouts, compares reported fingerprints and reassembled chunked
 * manifests, and can auto-kick. The client path sends a hello summary and answers host requests.
 * Host results are kept per actor and broadcast as sequenced snapshots tagged with an epoch.
 * Clients adopt that epoch and accept snapshots and detail responses only from the current master.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ModSyncChecker
{
    /// <summary>
    /// Holds all per-room integrity state for the local player. Which half of the state is live
    /// depends on whether this client is currently the master.
    /// </summary>
    public sealed class ModSyncRuntime
    {
        internal SyncConfig _config;
        internal ModManifestCollector _collector;
        internal PhotonTransport _transport;
        internal LobbyPlayerListStatusUi _playerListStatusUi;
        /// <summary>
        /// Set by Initialize and cleared by Shutdown. Tick, DrawGui, RefreshPlayerListUi and
        /// HandlePlayerListInput do nothing while it is false.
        /// </summary>
        internal bool _initialized;
        /// <summary>
        /// True between EnterRoomView and LeaveRoomView. OnPhotonEvent and HandleStatusClicked
        /// ignore everything while it is false.
        /// </summary>
        internal bool _roomActive;
        /// <summary>
        /// Actor number of the master as seen on the last Tick, or 0 when there is none. Clients
        /// send reports and chunks to this actor, and TickClient waits until it is positive.
        /// </summary>
        internal int _masterActor;
        /// <summary>
        /// Identifies one round of checks. The host makes a new value from UtcNow ticks. A client
        /// replaces its own value with the epoch carried in host requests and snapshots, and 0
        /// means no host epoch is known yet.
        /// </summary>
        internal long _epoch;
        /// <summary>
        /// Together with _lastSnapshotTime this throttles host broadcasts to at most one every 0.1
        /// unscaled seconds. State changes only set the flag; Tick decides when to send.
        /// </summary>
        internal bool _snapshotDirty;
        internal float _lastSnapshotTime;
        internal bool _clientHelloSent;
        /// <summary>
        /// The strict-start prompt is open. _startInstance is the lobby page whose Start press was
        /// blocked, so the force button can replay it.
        /// </summary>
        internal bool _startPromptOpen;
        /// <summary>
        /// One-shot pass: the next PrefixStart call returns true without any checks and clears this
        /// flag.
        /// </summary>
        internal bool _allowNextStart;
        internal MenuPageLobby _startInstance;
        /// <summary>
        /// True only when the IMGUI fallback detail window should draw. _detailPopupScheduled keeps
        /// a second end-of-frame popup from being queued.
        /// </summary>
        internal bool _detailPromptOpen;
        internal bool _detailPopupScheduled;
        internal Vector2 _detailScroll;
        /// <summary>
        /// Actor whose detail a client has asked the host for, or 0. HandleDetailResponse opens the
        /// popup for this actor.
        /// </summary>
        internal int _detailRequestedActor;
        internal bool _runtimeLoopLogged;
        /// <summary>
        /// Used with _lastPhotonEventFrame so that the same event object, delivered twice within
        /// one frame, is handled once.
        /// </summary>
        internal EventData _lastPhotonEvent;
        internal static ModSyncRuntime _instance;

        /// <summary>
        /// Set by Initialize and cleared by Shutdown, but only when the instance being shut down is
        /// the current one.
        /// </summary>
        internal static ModSyncRuntime Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }


        /// <summary>
        /// A second call returns early, so event handlers are never subscribed twice. Objects are
        /// created before subscribing so the handlers have live collaborators.
        /// </summary>
        internal void Initialize(SyncConfig config)
        {
            if (_initialized) return;
            Instance = this;
            _config = config;
            _collector = new ModManifestCollector(config);
            _transport = new PhotonTransport();
            _playerListStatusUi = new LobbyPlayerListStatusUi();
            _playerListStatusUi.StatusClicked += HandleStatusClicked;
            _transport.EventReceived += ReceivePhotonEvent;
            _initialized = true;
        }

        /// <summary>
        /// The dedupe is by reference and frame together. The same EventData object arriving in a
        /// later frame is processed again.
        /// </summary>
        internal void ReceivePhotonEvent(EventData photonEvent)
        {
            if (photonEvent == null) return;
            int frame = UnityEngine.Time.frameCount;
            if (ReferenceEquals(_lastPhotonEvent, photonEvent) &&
                _lastPhotonEventFrame == frame) return;
            _lastPhotonEvent = photonEvent;
            _lastPhotonEventFrame = frame;
            OnPhotonEvent(photonEvent);
        }

        /// <summary>
        /// The frame guard means extra calls in the same frame are no-ops, so Tick can be driven
        /// from more than one hook without doubling the retry or broadcast logic.
        /// </summary>
        internal void Tick()
        {
            if (!_initialized) return;
            int frame = UnityEngine.Time.frameCount;
            if (_lastTickFrame == frame) return;
            _lastTickFrame = frame;
            if (!_runtimeLoopLogged)
            {
                _runtimeLoopLogged = true;
                Plugin.Log.LogInfo("Runtime loop active; manifest and Photon checks are now running.");
            }
            try
            {
                // The collector and transport are advanced before the room check, so the local
                // manifest keeps building even outside a room.
                _collector.EnsureStarted();
                _collector.Poll();
                _transport.Update();

                // Outside a room the player list is restored every frame. The room view is torn
                // down only once, while _roomActive is still set.
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                {
                    if (_playerListStatusUi != null) _playerListStatusUi.Restore();
                    if (_roomActive) LeaveRoomView();
                    return;
                }

                string roomName = PhotonNetwork.CurrentRoom.Name ?? string.Empty;
                int masterActor = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;

                // A different room name, compared ordinally, counts as a new room even if the
                // previous one was never left cleanly. That gives it a fresh epoch and cleared
                // state.
                if (!_roomActive || !string.Equals(roomName, _roomName, StringComparison.Ordinal))
                {
                    EnterRoomView(roomName, masterActor);
                }
                else if (masterActor != _masterActor)
                {
                    // Same room, new master: only the master-dependent state is rebuilt, in
                    // HandleMasterChanged.
                    HandleMasterChanged(masterActor);
                }

                if (PhotonNetwork.IsMasterClient)
                {
                    TickHost();
                    // Example: if the snapshot is dirty at 5.00 s and the last broadcast was at
                    // 4.95 s, sending waits until Tick sees 5.05 s or later.
                    if (_snapshotDirty && UnityEngine.Time.unscaledTime - _lastSnapshotTime >= 0.1f)
                        BroadcastSnapshot();
                }
                else
                {
                    TickClient();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runtime update failed safely: " + ex);
            }
        }

        /// <summary>
        /// Resets both host and client state to a new local epoch and marks a snapshot as due. A
        /// client later overwrites this epoch with the host's epoch.
        /// </summary>
        internal void EnterRoomView(string roomName, int masterActor)
        {
            _roomActive = true;
            _roomName = roomName;
            _masterActor = masterActor;
            _epoch = NewEpoch();
            // Emptying the roster signature makes the next TickHost treat every player as new and
            // restart their checks.
            _rosterSignature = string.Empty;
            _assemblers.Clear();
            _clientHelloSent = false;
            // Emptying the baseline makes TickHost log the host manifest again and reset remote
            // players once the collector is ready.
            _lastBaselineFingerprint = string.Empty;
            _hostState.Reset(_epoch);
            _clientState.Reset(_epoch);
            _snapshotDirty = true;
            Plugin.Log.LogInfo("Room entered: " + _roomName + "; master=" + _masterActor + "; epoch=" + _epoch);
        }

        /// <summary>
        /// The host renders from its own live state through ToSnapshot. A client renders the
        /// players of the last snapshot it applied.
        /// </summary>
        internal void RefreshPlayerListUi()
        {
            if (!_initialized || _playerListStatusUi == null) return;
            if (!_roomActive || !PhotonNetwork.InRoom)
            {
                _playerListStatusUi.Restore();
                return;
            }
            IList<IntegrityWire.SnapshotPlayerData> snapshot = PhotonNetwork.IsMasterClient
                ? _hostState.ToSnapshot().Players
                : _clientState.Players;
            _playerListStatusUi.Refresh(snapshot, _config.ShowLobbyOverlay.Value);
        }

        internal void HandlePlayerListInput()
        {
            if (!_initialized || _playerListStatusUi == null) return;
            if (!_roomActive || !PhotonNetwork.InRoom) return;
            _playerListStatusUi.HandleInput();
        }

        /// <summary>
        /// Drops per-room data, closes both prompts and resets the host and client state with epoch
        /// 0. The next room entry starts from a clean slate.
        /// </summary>
        internal void LeaveRoomView()
        {
            if (_playerListStatusUi != null) _playerListStatusUi.Restore();
            _roomActive = false;
            _roomName = string.Empty;
            _masterActor = 0;
            _rosterSignature = string.Empty;
            _assemblers.Clear();
            _clientHelloSent = false;
            _startPromptOpen = false;
            _startInstance = null;
            _detailPromptOpen = false;
            _detailPopupScheduled = false;
            _detailRequestedActor = 0;
            _hostState.Reset(0);
            _clientState.Reset(0);
            Plugin.Log.LogInfo("Room left; integrity state cleared.");
        }

        /// <summary>
        /// A new host gets a new epoch, so reports and chunks tagged with an older epoch fail the
        /// epoch checks in HandleManifestReport and HandleManifestChunk. A client sets its epoch to
        /// 0 so the next snapshot or request from the new host sets it.
        /// </summary>
        internal void HandleMasterChanged(int masterActor)
        {
            _masterActor = masterActor;
            _assemblers.Clear();
            _clientHelloSent = false;

            if (PhotonNetwork.IsMasterClient)
            {
                _epoch = NewEpoch();
                _hostState.Reset(_epoch);
                _lastBaselineFingerprint = string.Empty;
                _rosterSignature = string.Empty;
                _snapshotDirty = true;
                Plugin.Log.LogInfo("Master client migrated to this player; created new integrity epoch " + _epoch + ".");
            }
            else
            {
                _epoch = 0;
                _clientState.Reset(0);
                Plugin.Log.LogInfo("Master client changed; waiting for the new host integrity request.");
            }
        }

        /// <summary>
        /// The roster signature is the sorted, comma-joined list of actor numbers, for example
        /// "1,3,4". Any join or leave changes the string and restarts the checks for every remote
        /// player, not just the newcomer.
        /// </summary>
        internal void TickHost()
        {
            Player[] players = PhotonNetwork.PlayerList ?? new Player[0];
            HashSet<int> actors = new HashSet<int>(players.Select(x => x.ActorNumber));
            string roster = string.Join(",", players.OrderBy(x => x.ActorNumber).Select(x => x.ActorNumber.ToString()).ToArray());
            if (!string.Equals(roster, _rosterSignature, StringComparison.Ordinal))
            {
                _rosterSignature = roster;
                // State and half-built chunk assemblers of actors who left are dropped.
                _hostState.RemoveExcept(actors);
                foreach (int actor in _assemblers.Keys.ToList()) if (!actors.Contains(actor)) _assemblers.Remove(actor);
                foreach (Player player in players)
                {
                    HostPlayerIntegrity state = _hostState.Ensure(player);
                    // The host's own entry is skipped here; it is set from the collector further
                    // down.
                    if (player.ActorNumber != PhotonNetwork.LocalPlayer.ActorNumber)
                    {
                        state.State = PlayerIntegrityState.Pending;
                        state.Summary = "正在等待校验";
                        state.Differences.Clear();
                        state.Attempts = 0;
                        state.PendingSinceUtc = DateTime.UtcNow;
                        state.LastRequestUtc = DateTime.MinValue;
                        state.ReportedFingerprint = string.Empty;
                        // -1 means no report has been received in this round; HandleManifestChunk
                        // ignores chunks while the value is negative.
                        state.ReportedEntryCount = -1;
                    }
                }
                _snapshotDirty = true;
                Plugin.Log.LogInfo("Roster changed; integrity checks restarted for " + players.Length + " players.");
            }

            HostPlayerIntegrity host = _hostState.Ensure(PhotonNetwork.LocalPlayer);
            // All request and compare logic waits for the local manifest, because requests carry
            // the host fingerprint and comparisons need the host entries.
            if (_collector.IsReady)
            {
                if (host != null && host.State != PlayerIntegrityState.Match)
                {
                    host.State = PlayerIntegrityState.Match;
                    host.Summary = "MOD 一致";
                    host.Differences.Clear();
                    _snapshotDirty = true;
                }

                string fingerprint = _collector.Result.Fingerprint;
                // The first time the manifest is ready, or whenever its fingerprint changes, every
                // remote player goes back to Pending and is requested again.
                if (!string.Equals(fingerprint, _lastBaselineFingerprint, StringComparison.Ordinal))
                {
                    _lastBaselineFingerprint = fingerprint;
                    Plugin.Log.LogInfo("Host baseline ready: " + _collector.Result.Entries.Count + " manifest entries, fp=" + Prefix(fingerprint, 8));
                    foreach (HostPlayerIntegrity p in _hostState.Players) if (p.ActorNumber != PhotonNetwork.LocalPlayer.ActorNumber) ResetToPending(p);
                    _snapshotDirty = true;
                }

                foreach (HostPlayerIntegrity p in _hostState.Players.ToList())
                {
                    if (p.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) continue;
                    if (p.State == PlayerIntegrityState.Pending)
                    {
                        DateTime now = DateTime.UtcNow;
                        // The first request goes out on the first tick a player is Pending with
                        // zero attempts.
                        if (p.Attempts == 0) RequestPlayer(p);
                        else
                        {
                            // The wait after attempt 1 is InitialTimeoutSeconds; after later
                            // attempts it is RetryIntervalSeconds, each at least 1. With
                            // MaxRetries 2, sends happen at attempts 1, 2 and 3. When the wait
                            // after attempt 3 expires, Attempts is 3, which exceeds 2, so the
                            // player becomes Unavailable.
                            int interval = p.Attempts == 1 ? Math.Max(1, _config.InitialTimeoutSeconds.Value) : Math.Max(1, _config.RetryIntervalSeconds.Value);
                            if ((now - p.LastRequestUtc).TotalSeconds >= interval)
                            {
                                if (p.Attempts <= Math.Max(0, _config.MaxRetries.Value)) RequestPlayer(p);
                                else SetUnavailable(p, "未收到回应（超时）");
                            }
                        }
                    }
                    else if (_config.AutoKickMismatch.Value && IsMismatch(p) && p.MismatchSinceUtc != DateTime.MinValue)
                    {
                        // Only real mismatch states with a recorded start time qualify; Pending
                        // and Unavailable never count. Once KickAfterSeconds (at least 1) has
                        // passed, TryKick is called on every tick until the state changes or the
                        // player is gone.
                        if ((DateTime.UtcNow - p.MismatchSinceUtc).TotalSeconds >= Math.Max(1, _config.KickAfterSeconds.Value)) TryKick(p.ActorNumber);
                    }
                }
            }
            else if (_collector.IsFailed && host != null && host.State != PlayerIntegrityState.Unavailable)
            {
                // The state guard means a failed local scan marks the host Unavailable once rather
                // than on every tick.
                host.State = PlayerIntegrityState.Unavailable;
                host.Summary = "本机清单失败：" + _collector.Error;
                _snapshotDirty = true;
            }
        }

        /// <summary>
        /// The hello goes out once per room or master change, after the local manifest is ready.
        /// The flag takes the send result, so a failed send is retried on the next tick.
        /// </summary>
        internal void TickClient()
        {
            if (_masterActor <= 0 || !_collector.IsReady) return;
            if (!_clientHelloSent)
            {
                _clientHelloSent = IntegrityWire.SendProtocolHello(_collector.Result.Fingerprint, _collector.Result.Entries.Count);
                if (_clientHelloSent) Plugin.Log.LogInfo("Joined player proactively submitted manifest summary to host: " + _collector.Result.Entries.Count + " entries, fp=" + Prefix(_collector.Result.Fingerprint, 8) + ".");
            }
        }

        /// <summary>
        /// Attempts is incremented before sending, so it counts this send, which is what the retry
        /// interval choice in TickHost relies on. PendingSinceUtc is kept if it is already set. The
        /// host fingerprint lets the client skip chunks when it matches.
        /// </summary>
        internal void RequestPlayer(HostPlayerIntegrity player)
        {
            player.Attempts++;
            player.LastRequestUtc = DateTime.UtcNow;
            player.PendingSinceUtc = player.PendingSinceUtc == DateTime.MinValue ? DateTime.UtcNow : player.PendingSinceUtc;
            bool sent = IntegrityWire.SendManifestRequest(player.ActorNumber, _hostState.Epoch, _collector.Result.Fingerprint);
            Plugin.Log.LogInfo(string.Format("Requested manifest from Player {0} ({1}), attempt {2}, sent={3}.", player.ActorNumber, player.Nickname, player.Attempts, sent));
        }

        /// <summary>
        /// Events are split by role. The host handles hello, report, chunk and detail request;
        /// clients handle request, snapshot and detail response. The sender must be in the current
        /// player list. On the host, any exception while handling an event marks the remote sender
        /// Unavailable.
        /// </summary>
        internal void OnPhotonEvent(EventData photonEvent)
        {
            if (!_roomActive || photonEvent == null || !IsCurrentMember(photonEvent.Sender)) return;
            try
            {
                switch (photonEvent.Code)
                {
                    case MessageCodes.ProtocolHello:
                        if (PhotonNetwork.IsMasterClient && photonEvent.Sender != PhotonNetwork.LocalPlayer.ActorNumber) HandleProtocolHello(photonEvent);
                        break;
                    case MessageCodes.ManifestRequest:
                        if (!PhotonNetwork.IsMasterClient) HandleManifestRequest(photonEvent);
                        break;
                    case MessageCodes.ManifestReport:
                        if (PhotonNetwork.IsMasterClient) HandleManifestReport(photonEvent);
                        break;
                    case MessageCodes.ManifestChunk:
                        if (PhotonNetwork.IsMasterClient) HandleManifestChunk(photonEvent);
                        break;
                    case MessageCodes.IntegritySnapshot:
                        if (!PhotonNetwork.IsMasterClient) HandleSnapshot(photonEvent);
                        break;
                    case MessageCodes.IntegrityDetailRequest:
                        if (PhotonNetwork.IsMasterClient) HandleDetailRequest(photonEvent);
                        break;
                    case MessageCodes.IntegrityDetailResponse:
                        if (!PhotonNetwork.IsMasterClient) HandleDetailResponse(photonEvent);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Rejected malformed integrity event safely: " + ex);
                if (PhotonNetwork.IsMasterClient && photonEvent.Sender != PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    HostPlayerIntegrity p = _hostState.Get(photonEvent.Sender);
                    if (p != null) SetUnavailable(p, "数据包异常");
                }
            }
        }

        /// <summary>
        /// If the host manifest is not ready the hello is dropped; the player is still covered by
        /// the Pending and request loop in TickHost once the host is ready.
        /// </summary>
        internal void HandleProtocolHello(EventData photonEvent)
        {
            if (!_collector.IsReady) return;
            Player sender = PhotonNetwork.PlayerList == null ? null : PhotonNetwork.PlayerList.FirstOrDefault(x => x.ActorNumber == photonEvent.Sender);
            // Ensure creates an entry when the hello arrives before TickHost has seen the new
            // roster.
            HostPlayerIntegrity player = _hostState.Get(photonEvent.Sender) ?? _hostState.Ensure(sender);
            if (player == null) return;

            IntegrityWire.ProtocolHelloData hello;
            // An unreadable hello falls back to a normal explicit request, starting from attempt
            // 1.
            if (!IntegrityWire.TryReadProtocolHello(photonEvent, out hello))
            {
                Plugin.Log.LogWarning(string.Format("Player {0} ({1}) did not provide a valid proactive manifest summary; host will request it.", player.ActorNumber, player.Nickname));
                ResetToPending(player);
                RequestPlayer(player);
                return;
            }

            player.ReportedFingerprint = hello.Fingerprint;
            player.ReportedEntryCount = hello.EntryCount;
            Plugin.Log.LogInfo(string.Format("Player {0} ({1}) proactively submitted manifest summary: {2} entries, fp={3}.", player.ActorNumber, player.Nickname, hello.EntryCount, Prefix(hello.Fingerprint, 8)));
            // Fingerprints are compared case-insensitively here and in the report and chunk
            // handlers.
            if (string.Equals(hello.Fingerprint, _collector.Result.Fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                SetMatch(player);
            }
            else
            {
                // Unlike ResetToPending, this keeps the reported fingerprint and count. Attempts
                // is set to 0 so the immediate RequestPlayer counts as attempt 1.
                player.State = PlayerIntegrityState.Pending;
                player.Summary = "客户端已提交摘要，正在索要完整清单";
                player.Differences.Clear();
                player.Attempts = 0;
                player.PendingSinceUtc = DateTime.UtcNow;
                player.LastRequestUtc = DateTime.MinValue;
                _snapshotDirty = true;
                RequestPlayer(player);
            }
        }

        /// <summary>
        /// Client side. A new epoch from the host resets client state and discards partial
        /// assemblers. A report is always sent; full chunks follow only when the host fingerprint
        /// is empty or differs from the local one.
        /// </summary>
        internal void HandleManifestRequest(EventData photonEvent)
        {
            long epoch;
            string remoteFingerprint;
            if (!IntegrityWire.TryReadManifestRequest(photonEvent, out epoch, out remoteFingerprint)) return;
            if (_epoch != epoch) { _epoch = epoch; _clientState.Reset(epoch); _assemblers.Clear(); }
            if (!_collector.IsReady)
            {
                Plugin.Log.LogWarning("Received host request before local manifest was ready.");
                return;
            }

            bool reportSent = IntegrityWire.SendManifestReport(_masterActor, epoch, _collector.Result.Fingerprint, _collector.Result.Entries.Count);
            bool sameFingerprint = !string.IsNullOrEmpty(remoteFingerprint) &&
                string.Equals(remoteFingerprint, _collector.Result.Fingerprint, StringComparison.OrdinalIgnoreCase);
            Plugin.Log.LogInfo(string.Format("Manifest verification sent to host: {0} entries, sameFingerprint={1}, sent={2}.", _collector.Result.Entries.Count, sameFingerprint, reportSent));
            if (sameFingerprint) return;
            SendManifestChunks(epoch);
        }

        /// <summary>
        /// The chunk count is a ceiling division. If MaxChunkEntries were 50, 120 entries would
        /// give (120 + 49) / 50 = 3 chunks holding 50, 50 and 20 entries. An empty manifest sends
        /// nothing, and anything over MaxManifestChunks is refused entirely.
        /// </summary>
        internal void SendManifestChunks(long epoch)
        {
            ModManifest manifest = _collector.Result;
            int total = (manifest.Entries.Count + MessageCodes.MaxChunkEntries - 1) / MessageCodes.MaxChunkEntries;
            if (total == 0) return;
            if (total > MessageCodes.MaxManifestChunks)
            {
                Plugin.Log.LogError("Local manifest is too large to send safely.");
                return;
            }
            for (int chunk = 0; chunk < total; chunk++)
            {
                List<ModManifestEntry> entries = manifest.Entries.Skip(chunk * MessageCodes.MaxChunkEntries).Take(MessageCodes.MaxChunkEntries).ToList();
                // Every chunk carries the same total and epoch so the host assembler can tell when
                // the set is complete. Send results are not checked; a lost chunk is covered by
                // the host's retry timer.
                IntegrityWire.SendManifestChunk(_masterActor, epoch, chunk, total, entries);
            }
        }

        /// <summary>
        /// A report from another epoch is dropped. On a fingerprint mismatch a fresh assembler
        /// replaces any partial one, so chunks from an earlier attempt start over. Attempts is left
        /// unchanged, so if the chunks do not complete in time TickHost requests again.
        /// </summary>
        internal void HandleManifestReport(EventData photonEvent)
        {
            IntegrityWire.ManifestReportData report;
            if (!IntegrityWire.TryReadManifestReport(photonEvent, out report))
            {
                SetUnavailable(_hostState.Get(photonEvent.Sender), "清单报告格式无效");
                return;
            }
            if (report.Epoch != _hostState.Epoch) return;
            HostPlayerIntegrity player = _hostState.Get(photonEvent.Sender);
            if (player == null || !_collector.IsReady) return;
            player.ReportedFingerprint = report.Fingerprint;
            player.ReportedEntryCount = report.EntryCount;
            if (string.Equals(report.Fingerprint, _collector.Result.Fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                SetMatch(player);
                return;
            }
            // A different fingerprint with zero entries leaves nothing to compare, so the player
            // is marked Unavailable instead of waiting for chunks.
            if (report.EntryCount == 0) { SetUnavailable(player, "指纹不一致但清单为空"); return; }
            _assemblers[photonEvent.Sender] = new ManifestChunkAssembler();
            player.State = PlayerIntegrityState.Pending;
            player.Summary = "已收到指纹，正在接收差异清单";
            player.PendingSinceUtc = DateTime.UtcNow;
            _snapshotDirty = true;
        }

        /// <summary>
        /// A chunk is accepted only after a report in the same epoch, which creates the assembler.
        /// TryAdd returns false to reject a chunk; the player is marked Unavailable only when an
        /// error text comes with it. It returns true with a null manifest while chunks are still
        /// missing.
        /// </summary>
        internal void HandleManifestChunk(EventData photonEvent)
        {
            IntegrityWire.ManifestChunkData chunk;
            if (!IntegrityWire.TryReadManifestChunk(photonEvent, out chunk))
            {
                SetUnavailable(_hostState.Get(photonEvent.Sender), "清单分块格式无效");
                return;
            }
            if (chunk.Epoch != _hostState.Epoch) return;
            HostPlayerIntegrity player = _hostState.Get(photonEvent.Sender);
            if (player == null || player.ReportedEntryCount < 0) return;
            ManifestChunkAssembler assembler;
            if (!_assemblers.TryGetValue(photonEvent.Sender, out assembler))
            {
                SetUnavailable(player, "收到未请求的清单分块");
                return;
            }
            ModManifest manifest;
            string error;
            if (!assembler.TryAdd(chunk, out manifest, out error))
            {
                if (!string.IsNullOrEmpty(error)) SetUnavailable(player, "清单分块异常：" + error);
                return;
            }
            if (manifest == null) return;
            // The assembler is removed once complete, so any further chunk in this round is
            // treated as unrequested.
            _assemblers.Remove(photonEvent.Sender);
            // The rebuilt manifest must agree with the earlier report in both entry count and
            // fingerprint before its contents are trusted for comparison.
            if (manifest.Entries.Count != player.ReportedEntryCount)
            {
                SetUnavailable(player, "清单数量不一致：报告 " + player.ReportedEntryCount + "，实际 " + manifest.Entries.Count);
                return;
            }
            if (!string.Equals(manifest.Fingerprint, player.ReportedFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                SetUnavailable(player, "清单指纹与报告不一致");
                return;
            }
            // The host manifest is passed first and the client manifest second. The difference
            // direction (Missing versus Extra) depends on this order.
            ApplyComparison(player, ModManifestComparer.Compare(_collector.Result, manifest));
        }

        internal void HandleSnapshot(EventData photonEvent)
        {
            // Only the current master may update client state. A snapshot from a departing or
            // former master is ignored.
            if (!IsCurrentMaster(photonEvent.Sender)) return;
            IntegrityWire.SnapshotData snapshot;
            if (!IntegrityWire.TryReadSnapshot(photonEvent, out snapshot)) return;
            // A client with no epoch, or a snapshot from a new epoch, resets its state to the
            // snapshot's epoch before applying it.
            if (_epoch == 0 || snapshot.Epoch != _epoch) { _epoch = snapshot.Epoch; _clientState.Reset(snapshot.Epoch); }
            if (_clientState.Apply(snapshot))
            {
                // Problems counts every state except Match and Pending, so Unavailable players are
                // included.
                int problems = snapshot.Players.Count(x => x.State != PlayerIntegrityState.Match && x.State != PlayerIntegrityState.Pending);
                Plugin.Log.LogInfo(string.Format("Received host integrity broadcast: sequence={0}, players={1}, problems={2}.", snapshot.Sequence, snapshot.Players.Count, problems));
            }
        }

        /// <summary>
        /// The host answers with a single player's entry, sent only to the requester. The request
        /// must carry the current epoch, and both the requester and the requested actor must still
        /// be in the room. If no entry exists, the response has an empty player list.
        /// </summary>
        internal void HandleDetailRequest(EventData photonEvent)
        {
            long epoch;
            int requestedActor;
            if (!IsCurrentMember(photonEvent.Sender) || !IntegrityWire.TryReadDetailRequest(photonEvent, out epoch, out requestedActor) ||
                epoch != _hostState.Epoch || !IsCurrentMember(requestedActor))
                return;
            IntegrityWire.SnapshotData full = _hostState.ToSnapshot();
            IntegrityWire.SnapshotPlayerData selected = full.Players.FirstOrDefault(x => x.ActorNumber == requestedActor);
            IntegrityWire.SnapshotData response = new IntegrityWire.SnapshotData { Epoch = full.Epoch, Sequence = full.Sequence };
            if (selected != null) response.Players.Add(selected);
            bool sent = IntegrityWire.SendDetailResponse(response, photonEvent.Sender);
            Plugin.Log.LogInfo(string.Format("Sent targeted integrity details: requester={0}, player={1}, sent={2}.", photonEvent.Sender, requestedActor, sent));
        }

        /// <summary>
        /// The popup opens only if the merge succeeded and the actor recorded by
        /// HandleStatusClicked is present. The recorded actor is cleared first, so a second
        /// response does not reopen it.
        /// </summary>
        internal void HandleDetailResponse(EventData photonEvent)
        {
            if (!IsCurrentMaster(photonEvent.Sender)) return;
            IntegrityWire.SnapshotData response;
            if (!IntegrityWire.TryReadSnapshot(photonEvent, out response) || !_clientState.MergeDetails(response)) return;
            int requested = _detailRequestedActor;
            _detailRequestedActor = 0;
            IntegrityWire.SnapshotPlayerData selected =
                _clientState.Players.FirstOrDefault(x => x.ActorNumber == requested);
            if (selected != null) OpenDetail(selected);
        }

        /// <summary>
        /// A null or empty difference list becomes a match. MismatchSinceUtc keeps the time of the
        /// first mismatch, so repeated comparisons do not restart the auto-kick timer. At most 32
        /// differences are logged.
        /// </summary>
        internal void ApplyComparison(HostPlayerIntegrity player, List<IntegrityDifference> differences)
        {
            if (player == null) return;
            player.Differences = differences ?? new List<IntegrityDifference>();
            if (player.Differences.Count == 0) { SetMatch(player); return; }
            player.State = GetPrimaryState(player.Differences);
            player.Summary = BuildSummary(player.Differences);
            player.MismatchSinceUtc = player.MismatchSinceUtc == DateTime.MinValue ? DateTime.UtcNow : player.MismatchSinceUtc;
            Plugin.Log.LogWarning(string.Format("Player {0} ({1}) mismatch: {2}", player.ActorNumber, player.Nickname, player.Summary));
            foreach (IntegrityDifference d in player.Differences.Take(32)) Plugin.Log.LogWarning("  " + d.ToShortString() + " [" + d.Guid + "]");
            _snapshotDirty = true;
        }

        /// <summary>
        /// Clearing MismatchSinceUtc disarms the auto-kick check in TickHost.
        /// </summary>
        internal void SetMatch(HostPlayerIntegrity player)
        {
            if (player == null) return;
            player.State = PlayerIntegrityState.Match;
            player.Summary = "MOD 一致";
            player.Differences.Clear();
            player.MismatchSinceUtc = DateTime.MinValue;
            Plugin.Log.LogInfo(string.Format("Player {0} ({1}) MATCH", player.ActorNumber, player.Nickname));
            _snapshotDirty = true;
        }

        /// <summary>
        /// Unavailable is not a mismatch for IsMismatch, so this state never triggers auto-kick. A
        /// null reason falls back to a default text.
        /// </summary>
        internal void SetUnavailable(HostPlayerIntegrity player, string reason)
        {
            if (player == null) return;
            player.State = PlayerIntegrityState.Unavailable;
            player.Summary = "? " + (reason ?? "未响应");
            player.Differences.Clear();
            _snapshotDirty = true;
            Plugin.Log.LogWarning(string.Format("Player {0} ({1}) UNAVAILABLE: {2}", player.ActorNumber, player.Nickname, reason));
        }

        /// <summary>
        /// Returns true to let Start proceed and false to block it. A false return records the page
        /// and reason and opens the IMGUI prompt. When not in strict mode, outside a room, or when
        /// this client is not the master, Start is never blocked.
        /// </summary>
        internal bool PrefixStart(MenuPageLobby instance)
        {
            if (_allowNextStart) { _allowNextStart = false; return true; }
            if (!_config.StrictMode.Value || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return true;
            Plugin.Log.LogInfo("Host Start button intercepted by strict-mode gate.");
            string reason;
            if (!TryBuildBlockingReason(out reason))
            {
                Plugin.Log.LogInfo("Start gate passed: every current room player has a MATCH result.");
                return true;
            }
            _startInstance = instance;
            _startReason = reason;
            _startPromptOpen = true;
            Plugin.Log.LogWarning("Start blocked: " + _startReason);
            return false;
        }

        /// <summary>
        /// Returns true when Start must be blocked, with reason filled in, and false when every
        /// player, the host included, is Match. Example: host 1 is Match and actor 3 is Pending, so
        /// the result is true with one issue built from actor 3's nickname and summary. Several
        /// issues are joined with a full-width semicolon.
        /// </summary>
        internal bool TryBuildBlockingReason(out string reason)
        {
            reason = string.Empty;
            if (!_roomActive || !_collector.IsReady || _collector.IsFailed)
            {
                reason = "校验器尚未准备完成，不能安全开始";
                return true;
            }
            Player[] players = PhotonNetwork.PlayerList;
            if (players == null || players.Length == 0)
            {
                reason = "未能读取当前房间玩家，不能安全开始";
                return true;
            }
            List<string> issues = new List<string>();
            foreach (Player current in players.OrderBy(x => x.ActorNumber))
            {
                HostPlayerIntegrity result = _hostState.Get(current.ActorNumber);
                string name = string.IsNullOrEmpty(current.NickName) ? "Actor " + current.ActorNumber : current.NickName;
                // A player the host has no entry for yet is named by Photon nickname, or by "Actor
                // N" when the nickname is empty.
                if (result == null) issues.Add(name + ": 尚未开始校验");
                else if (result.State != PlayerIntegrityState.Match) issues.Add(result.Nickname + ": " + result.Summary);
            }
            if (issues.Count == 0) return false;
            reason = string.Join("；", issues.ToArray());
            return true;
        }

        /// <summary>
        /// The sequence is advanced before the snapshot is built, so each broadcast carries a new
        /// sequence number. The dirty flag and timestamp are cleared even when the send reports
        /// failure.
        /// </summary>
        internal void BroadcastSnapshot()
        {
            _hostState.NextSequence();
            IntegrityWire.SnapshotData snapshot = _hostState.ToSnapshot();
            bool sent = IntegrityWire.SendSnapshot(snapshot, 0);
            _snapshotDirty = false;
            _lastSnapshotTime = UnityEngine.Time.unscaledTime;
            Plugin.Log.LogInfo(string.Format("Host broadcast integrity results to the room: sequence={0}, players={1}, sent={2}.", snapshot.Sequence, snapshot.Players.Count, sent));
        }

        /// <summary>
        /// Clears everything learned from the last report, including the reported fingerprint and
        /// the -1 count, so the player is requested from scratch on the next TickHost.
        /// </summary>
        internal void ResetToPending(HostPlayerIntegrity player)
        {
            player.State = PlayerIntegrityState.Pending;
            player.Summary = "正在等待校验";
            player.Differences.Clear();
            player.Attempts = 0;
            player.PendingSinceUtc = DateTime.UtcNow;
            player.LastRequestUtc = DateTime.MinValue;
            player.ReportedFingerprint = string.Empty;
            player.ReportedEntryCount = -1;
        }

        /// <summary>
        /// Actor numbers of 0 or less, and null player entries, never match.
        /// </summary>
        internal bool IsCurrentMember(int actorNumber)
        {
            if (actorNumber <= 0 || PhotonNetwork.PlayerList == null) return false;
            return PhotonNetwork.PlayerList.Any(x => x != null && x.ActorNumber == actorNumber);
        }

        internal bool IsCurrentMaster(int actorNumber)
        {
            return PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber == actorNumber;
        }

        /// <summary>
        /// More than one distinct difference type gives MixedMismatch. Otherwise the single type is
        /// mapped, and any type not listed maps to ContentMismatch. Example: two Missing entries
        /// give Missing; one Missing plus one Extra give MixedMismatch.
        /// </summary>
        internal static PlayerIntegrityState GetPrimaryState(List<IntegrityDifference> differences)
        {
            if (differences == null || differences.Count == 0) return PlayerIntegrityState.Match;
            HashSet<IntegrityDifferenceType> types = new HashSet<IntegrityDifferenceType>(differences.Select(x => x.Type));
            if (types.Count > 1) return PlayerIntegrityState.MixedMismatch;
            switch (differences[0].Type)
            {
                case IntegrityDifferenceType.Missing: return PlayerIntegrityState.Missing;
                case IntegrityDifferenceType.Extra: return PlayerIntegrityState.Extra;
                case IntegrityDifferenceType.VersionMismatch: return PlayerIntegrityState.VersionMismatch;
                default: return PlayerIntegrityState.ContentMismatch;
            }
        }

        /// <summary>
        /// Always reports all four counts, including zeros, in the fixed order missing, extra,
        /// version, content.
        /// </summary>
        internal static string BuildSummary(List<IntegrityDifference> differences)
        {
            int missing = differences.Count(x => x.Type == IntegrityDifferenceType.Missing);
            int extra = differences.Count(x => x.Type == IntegrityDifferenceType.Extra);
            int version = differences.Count(x => x.Type == IntegrityDifferenceType.VersionMismatch);
            int content = differences.Count(x => x.Type == IntegrityDifferenceType.ContentMismatch);
            return string.Format("✕ 不一致：缺少 {0}，额外 {1}，版本 {2}，内容 {3}", missing, extra, version, content);
        }

        internal static bool IsMismatch(HostPlayerIntegrity player)
        {
            return player != null && player.State != PlayerIntegrityState.Match && player.State != PlayerIntegrityState.Pending && player.State != PlayerIntegrityState.Unavailable;
        }

        /// <summary>
        /// CloseConnection is looked up by reflection with a Player parameter. If the method is not
        /// found nothing happens and nothing is logged. Any exception, including from an
        /// unavailable player list, is logged as a warning.
        /// </summary>
        internal void TryKick(int actorNumber)
        {
            try
            {
                Player target = PhotonNetwork.PlayerList.FirstOrDefault(x => x.ActorNumber == actorNumber);
                if (target == null) return;
                MethodInfo method = AccessTools.Method(typeof(PhotonNetwork), "CloseConnection", new Type[] { typeof(Player) });
                if (method != null) { method.Invoke(null, new object[] { target }); Plugin.Log.LogWarning("Auto-kicked Player " + actorNumber + " after confirmed mismatch."); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Auto-kick failed: " + ex.Message); }
        }

        /// <summary>
        /// The detail window is drawn before the start prompt, so when both are open IMGUI paints
        /// the start prompt on top.
        /// </summary>
        internal void DrawGui()
        {
            if (!_initialized) return;
            if (_detailPromptOpen) DrawDetailPrompt();
            if (_startPromptOpen) DrawStartPrompt();
        }

        /// <summary>
        /// The host reads its live state. A client reads its snapshot, and when a mismatch entry
        /// has no differences it asks the host for details and shows nothing until
        /// HandleDetailResponse. A popup appears right away only if that request fails to send.
        /// </summary>
        internal void HandleStatusClicked(int actorNumber)
        {
            if (!_roomActive || actorNumber <= 0) return;
            IntegrityWire.SnapshotPlayerData selected = PhotonNetwork.IsMasterClient
                ? _hostState.ToSnapshot().Players.FirstOrDefault(x => x.ActorNumber == actorNumber)
                : _clientState.Players.FirstOrDefault(x => x.ActorNumber == actorNumber);

            if (selected == null)
            {
                _detailTitle = "MOD 校验状态";
                _detailText = "该玩家仍在等待房主建立校验状态。";
                _detailScroll = Vector2.zero;
                PresentDetailPrompt();
                return;
            }

            if (!PhotonNetwork.IsMasterClient &&
                IsDetailedMismatch(selected.State) &&
                (selected.Differences == null || selected.Differences.Count == 0))
            {
                _detailRequestedActor = actorNumber;
                _detailTitle = selected.Nickname + " - 正在获取详情";
                _detailText = "正在向房主索取该玩家的具体 MOD 差异……";
                _detailScroll = Vector2.zero;
                if (!IntegrityWire.SendDetailRequest(_epoch, actorNumber))
                {
                    _detailText = "未能向房主发送详情请求，请稍后重试。";
                    PresentDetailPrompt();
                }
                return;
            }

            OpenDetail(selected);
        }

        /// <summary>
        /// Mismatch states other than Match, Pending and Unavailable get the per-difference text
        /// from BuildDetailText. Clearing _detailRequestedActor stops a late detail response from
        /// reopening the popup.
        /// </summary>
        internal void OpenDetail(IntegrityWire.SnapshotPlayerData player)
        {
            if (player == null) return;
            _detailRequestedActor = 0;
            _detailScroll = Vector2.zero;

            switch (player.State)
            {
                case PlayerIntegrityState.Match:
                    _detailTitle = player.Nickname + " - MOD 校验通过";
                    _detailText = "该玩家的插件、版本、DLL 内容和资源文件均与房主一致。";
                    break;
                case PlayerIntegrityState.Pending:
                    _detailTitle = player.Nickname + " - 正在校验";
                    _detailText = "正在等待该玩家提交 MOD 清单，或正在接收完整差异数据。";
                    break;
                case PlayerIntegrityState.Unavailable:
                    _detailTitle = player.Nickname + " - 无法校验";
                    _detailText = (player.Summary ?? "客户端未响应") + "\n\n可能原因：没有安装/启动 MOD同步检查器、双方校验器版本不兼容，或网络请求没有送达。";
                    break;
                default:
                    _detailTitle = player.Nickname + " - MOD 不一致";
                    _detailText = BuildDetailText(player);
                    break;
            }
            PresentDetailPrompt();
        }

        /// <summary>
        /// Only one popup can be queued at a time, and the IMGUI fallback is closed first. Title
        /// and text are read when the popup is shown, so a later click before then replaces them.
        /// If deferring to the end of the frame fails, the popup is shown immediately.
        /// </summary>
        internal void PresentDetailPrompt()
        {
            if (_detailPopupScheduled) return;
            _detailPromptOpen = false;
            _detailPopupScheduled = true;
            if (Plugin.RunAtEndOfFrame(PresentDetailPromptNow))
            {
                return;
            }
            PresentDetailPromptNow();
        }

        /// <summary>
        /// Uses the native menu popup with text clipped to 3600 characters. If there is no menu
        /// manager, or the popup throws, it sets the flag so DrawGui shows the IMGUI window
        /// instead.
        /// </summary>
        internal void PresentDetailPromptNow()
        {
            _detailPopupScheduled = false;
            try
            {
                if (MenuManager.instance != null)
                {
                    MenuManager.instance.PagePopUp(
                        _detailTitle ?? "MOD 校验状态",
                        new Color(0.2f, 0.85f, 1f),
                        Clip(_detailText ?? string.Empty, 3600),
                        "关闭",
                        false);
                    Plugin.Log.LogInfo("Opened native MOD integrity detail popup: " + _detailTitle);
                    return;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Native detail popup failed; using IMGUI fallback: " + ex.Message);
            }
            _detailPromptOpen = true;
        }

        /// <summary>
        /// Lists every difference that was received. If the per-type counts add up to more than the
        /// list holds, a note is appended. Example: counts 10 + 5 + 0 + 0 = 15 with 8 differences
        /// listed gives the note showing 8 of 15.
        /// </summary>
        internal static string BuildDetailText(IntegrityWire.SnapshotPlayerData player)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(player.Summary ?? "MOD 不一致");
            sb.AppendLine();

            if (player.Differences == null || player.Differences.Count == 0)
            {
                sb.Append("房主尚未返回逐项差异，请关闭后再次点击状态重试。");
                return sb.ToString();
            }

            foreach (IntegrityDifference difference in player.Differences)
                sb.AppendLine(FormatDifference(difference));

            int total = player.MissingCount + player.ExtraCount + player.VersionCount + player.ContentCount;
            if (total > player.Differences.Count)
            {
                sb.AppendLine();
                sb.AppendFormat("当前显示前 {0} 项，共 {1} 项；完整记录请查看房主 LogOutput.log。",
                    player.Differences.Count, total);
            }
            return sb.ToString();
        }

        internal static string FormatDifference(IntegrityDifference difference)
        {
            // A null difference yields an empty line rather than an exception.
            if (difference == null) return string.Empty;
            switch (difference.Type)
            {
                case IntegrityDifferenceType.Missing:
                    return string.Format("缺少：{0}  房主版本 {1}", difference.Name, difference.HostVersion);
                case IntegrityDifferenceType.Extra:
                    return string.Format("额外：{0}  玩家版本 {1}", difference.Name, difference.ClientVersion);
                case IntegrityDifferenceType.VersionMismatch:
                    return string.Format("版本不同：{0}  房主 {1} / 玩家 {2}",
                        difference.Name, difference.HostVersion, difference.ClientVersion);
                default:
                    return string.Format("内容不同：{0}  版本 {1}", difference.Name, difference.HostVersion);
            }
        }

        /// <summary>
        /// The same rule as IsMismatch, applied to a bare state value from a snapshot.
        /// </summary>
        internal static bool IsDetailedMismatch(PlayerIntegrityState state)
        {
            return state != PlayerIntegrityState.Match &&
                state != PlayerIntegrityState.Pending &&
                state != PlayerIntegrityState.Unavailable;
        }

        internal void DrawDetailPrompt()
        {
            // The window size is clamped. A screen width of 1920 gives min(680, max(440, 1840)) =
            // 680, and a width of 400 gives 440. Height is bounded to between 320 and 520 in the
            // same way.
            float width = Math.Min(680f, Math.Max(440f, Screen.width - 80f));
            float height = Math.Min(520f, Math.Max(320f, Screen.height - 100f));
            Rect box = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.Box(box, _detailTitle);

            int lines = string.IsNullOrEmpty(_detailText) ? 1 : _detailText.Split('\n').Length;
            // Content height grows by 24 per text line plus 20. For example, 30 lines give 740,
            // which is taller than the view, so the view scrolls.
            float contentHeight = Math.Max(height - 92f, lines * 24f + 20f);
            _detailScroll = GUI.BeginScrollView(
                new Rect(box.x + 16f, box.y + 34f, box.width - 32f, box.height - 88f),
                _detailScroll,
                new Rect(0f, 0f, box.width - 56f, contentHeight));
            GUI.TextArea(new Rect(0f, 0f, box.width - 56f, contentHeight), _detailText ?? string.Empty);
            GUI.EndScrollView();

            // Closing also drops a pending detail request, so a late response does not reopen the
            // window.
            if (GUI.Button(new Rect(box.x + box.width - 136f, box.y + box.height - 44f, 120f, 30f), "关闭"))
            {
                _detailPromptOpen = false;
                _detailRequestedActor = 0;
            }
        }

        /// <summary>
        /// The force button appears only when AllowHostForceStart is on. It sets the one-shot pass
        /// before replaying Start, so the next PrefixStart call lets it through.
        /// </summary>
        internal void DrawStartPrompt()
        {
            Rect box = new Rect(Math.Max(24f, Screen.width / 2f - 270f), Math.Max(24f, Screen.height / 2f - 150f), 540f, 300f);
            GUI.Box(box, "检测到 MOD 环境不一致");
            GUI.Label(new Rect(box.x + 18, box.y + 38, box.width - 36, 160), Clip(_startReason, 700));
            if (_config.AllowHostForceStart.Value)
            {
                if (GUI.Button(new Rect(box.x + 270, box.y + 244, 230, 34), "仍然开始（强制）"))
                {
                    _startPromptOpen = false;
                    _allowNextStart = true;
                    InvokeOriginalStart();
                }
            }
            // Going back only closes the prompt. _startInstance is kept until the next blocked
            // start or leaving the room.
            if (GUI.Button(new Rect(box.x + 18, box.y + 244, 230, 34), "返回检查")) _startPromptOpen = false;
        }

        /// <summary>
        /// Calls the lobby page's ButtonStart by reflection on the stored instance. If the call
        /// throws, the one-shot pass is withdrawn so the next Start is checked again. The stored
        /// page is released either way.
        /// </summary>
        internal void InvokeOriginalStart()
        {
            if (_startInstance == null) return;
            try
            {
                MethodInfo method = AccessTools.Method(typeof(MenuPageLobby), "ButtonStart");
                if (method != null) method.Invoke(_startInstance, null);
            }
            catch (Exception ex) { _allowNextStart = false; Plugin.Log.LogError("Force-start invocation failed: " + ex); }
            finally { _startInstance = null; }
        }

        /// <summary>
        /// Epochs are UtcNow tick counts, so a later epoch is always a larger number and never 0.
        /// </summary>
        internal static long NewEpoch() { return DateTime.UtcNow.Ticks; }
        internal static string Prefix(string value, int length) { return string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= length ? value : value.Substring(0, length)); }
        /// <summary>
        /// The result never exceeds length characters. For example, Clip("abcdef", 4) returns
        /// "abc…".
        /// </summary>
        internal static string Clip(string value, int length) { return string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= length ? value : value.Substring(0, length - 1) + "…"); }

        /// <summary>
        /// Detaches both event handlers and restores the player list. The singleton is cleared only
        /// if it still points here, and _initialized is cleared so a later Initialize can run
        /// again.
        /// </summary>
        internal void Shutdown()
        {
            if (_playerListStatusUi != null)
            {
                _playerListStatusUi.StatusClicked -= HandleStatusClicked;
                _playerListStatusUi.Restore();
            }
            if (_transport != null)
            {
                _transport.EventReceived -= ReceivePhotonEvent;
                _transport.Unregister();
            }
            if (Instance == this) Instance = null;
            _initialized = false;
        }

        internal HostIntegrityState _hostState = new HostIntegrityState();
        internal ClientIntegrityState _clientState = new ClientIntegrityState();
        /// <summary>
        /// Partial chunked manifests, keyed by the sender's actor number. Entries are created only
        /// by HandleManifestReport on a fingerprint mismatch.
        /// </summary>
        internal readonly Dictionary<int, ManifestChunkAssembler> _assemblers = new Dictionary<int, ManifestChunkAssembler>();
        internal string _roomName = string.Empty;
        internal string _rosterSignature = string.Empty;
        internal string _lastBaselineFingerprint = string.Empty;
        internal string _startReason = string.Empty;
        internal string _detailTitle = string.Empty;
        internal string _detailText = string.Empty;
        /// <summary>
        /// Starting at -1 ensures the first real frame, where frameCount is 0 or more, is never
        /// skipped by the frame guards.
        /// </summary>
        internal int _lastTickFrame = -1;
        internal int _lastPhotonEventFrame = -1;
    }
}
