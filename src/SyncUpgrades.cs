/*
 * Extends the mod sync runtime through Harmony patches that Install applies once, after storing
 * the config, runtime and collector in static fields. On the host, each kick request also sends a
 * direct event, and the kicked client answers it by leaving the room. The host's manifest requests
 * carry its verification settings packed into one rule key string. A client applying that key
 * copies the host's settings into static fields, and the patched SyncConfig getters and the
 * Collect prefix read those fields instead of local settings until the room view is left. The
 * Collect prefix also adds loose DLLs from the patcher and DLL search folders to the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using System.Diagnostics;

namespace ModSyncChecker
{
    /// <summary>
    /// Adds:
    /// - MOD MISMATCH auto-kick (host emits ForceKick event -> the kicked client leaves the room)
    /// - Collector: scan loose DLL files in the Patchers and DLLs folders (honors ignore list).
    /// - Host rule sync: host's verification rules (ignore GUID/name, extensions, size, self) are
    ///   sent with the manifest request and applied by clients before they report.
    /// </summary>
    public static class SyncUpgrades
    {
        // Auto-kick event code (distinct from ModSyncChecker report/chunk codes 182/183)
        internal const byte ForceKickEventCode = 187;

        // Captured state (wired in Install)
        internal static SyncConfig _localConfig;
        /// <summary>
        /// _collector is taken from the runtime and stays null when no runtime is given; both
        /// collector resets below check for that.
        /// </summary>
        internal static ModSyncRuntime _runtime;
        internal static ModManifestCollector _collector;

        // Host-driven verification rules (applied by clients joining this host's room)
        public static bool HasHostRuleOverride = false;
        /// <summary>
        /// ActiveRuleKey records the rule key that ApplyHostRuleKey last installed, and it is
        /// cleared to empty on leaving the room.
        /// </summary>
        public static string ActiveRuleKey = "";
        /// <summary>
        /// The Host values below only take effect while HasHostRuleOverride is true; the getter
        /// prefixes and the filter loop in Prefix_Collect check that flag first.
        /// </summary>
        public static HashSet<string> HostIgnoredGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static string[] HostIgnoredFragments = new string[0];
        public static bool HostEnableExtra = true;
        public static HashSet<string> HostExtraExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The 512 MB default becomes a byte cap for resource hashing in Prefix_Collect.
        /// </summary>
        public static int HostMaxFileSizeMB = 512;
        public static bool HostIgnoreSelf = true;

        /// <summary>
        /// _lastAppliedRuleKey lets a client skip reapplying and rescanning when the host repeats
        /// the same rule key.
        /// </summary>
        internal static string _lastAppliedRuleKey = "";

        public static void Install(Harmony harmony, SyncConfig config, ModSyncRuntime runtime)
        {
            _localConfig = config;
            _runtime = runtime;
            _collector = runtime != null ? runtime._collector : null;
            // Each target is looked up by method name; if one lookup or patch throws, the patches
            // before it stay applied, the rest are skipped, and only the error is logged.
            try
            {
                // Auto-kick on MOD MISMATCH (TryKick host path + OnPhotonEvent force-leave receiver)
                harmony.Patch(
                    AccessTools.Method(typeof(ModSyncRuntime), "TryKick"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Prefix_TryKick), BindingFlags.Static | BindingFlags.NonPublic))
                );
                harmony.Patch(
                    AccessTools.Method(typeof(ModSyncRuntime), "OnPhotonEvent"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Prefix_OnPhotonEvent), BindingFlags.Static | BindingFlags.NonPublic))
                );
                harmony.Patch(
                    AccessTools.Method(typeof(ModSyncRuntime), "LeaveRoomView"),
                    postfix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Postfix_LeaveRoomView), BindingFlags.Static | BindingFlags.NonPublic))
                );

                // Config -> Collector (host rule sync + apply)
                harmony.Patch(
                    AccessTools.Method(typeof(IntegrityWire), "SendManifestRequest"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Prefix_SendManifestRequest), BindingFlags.Static | BindingFlags.NonPublic))
                );
                // The getter patches let the unchanged config and collector code read host rules
                // without knowing about the override.
                harmony.Patch(
                    AccessTools.Method(typeof(ModSyncRuntime), "HandleManifestRequest"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Prefix_HandleManifestRequest), BindingFlags.Static | BindingFlags.NonPublic))
                );
                harmony.Patch(
                    AccessTools.Method(typeof(SyncConfig), "GetIgnoredGuids"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Prefix_GetIgnoredGuids), BindingFlags.Static | BindingFlags.NonPublic))
                );
                harmony.Patch(
                    AccessTools.Method(typeof(SyncConfig), "GetIgnoredNameFragments"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Prefix_GetIgnoredNameFragments), BindingFlags.Static | BindingFlags.NonPublic))
                );
                harmony.Patch(
                    AccessTools.Method(typeof(SyncConfig), "GetExtraExtensions"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades).GetMethod(nameof(Prefix_GetExtraExtensions), BindingFlags.Static | BindingFlags.NonPublic))
                );
                // The Collect prefix rewrites Collect's snapshots argument before the original
                // body runs.
                harmony.Patch(
                    AccessTools.Method(typeof(ModManifestCollector), "Collect"),
                    prefix: new HarmonyMethod(typeof(SyncUpgrades), "Prefix_Collect")
                );

                Plugin.Log.LogInfo("ModSyncChecker v1.2.23 upgrades installed (KickFix + Patcher/DLL scan + HostRuleSync).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("ModSyncChecker SyncUpgrades.Install failed: " + e);
            }
        }

        // ------------------------------------------------------------------
        // AUTO-KICK
        // ------------------------------------------------------------------

        // Intercepts TryKick to also broadcast a ForceLeave event to the target client.
        internal static bool Prefix_TryKick(int actorNumber)
        {
            // Failures here are swallowed so the event send and the original TryKick still run.
            try
            {
                PhotonNetwork.EnableCloseConnection = true;
            }
            catch { }
            try
            {
                // Only the master client sends, and only to a positive actor number; the event
                // goes reliably to that single actor.
                if (PhotonNetwork.IsMasterClient && actorNumber > 0)
                {
                    object[] payload = new object[] { MessageCodes.ProtocolVersion };
                    RaiseEventOptions opt = new RaiseEventOptions { TargetActors = new[] { actorNumber } };
                    PhotonNetwork.RaiseEvent(ForceKickEventCode, payload, opt, SendOptions.SendReliable);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SendForceKick event failed: " + e.Message);
            }
            return true; // continue to original TryKick
        }

        // Intercepts OnPhotonEvent to handle ForceKick event code.
        // If event is ForceKick (187) and comes from the host -> leave room.
        internal static bool Prefix_OnPhotonEvent(EventData photonEvent)
        {
            // Every force-kick event is consumed here, including ones ignored because this client
            // is the master or because the sender is not the current master client, so one sent by
            // any other player is dropped without effect.
            if (photonEvent != null && photonEvent.Code == ForceKickEventCode)
            {
                try
                {
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        // The sender is compared with the master client at the moment the event
                        // arrives.
                        bool isFromHost =
                            PhotonNetwork.MasterClient != null &&
                            photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber;
                        if (isFromHost)
                        {
                            Plugin.Log.LogWarning("Disconnected by host (MOD mismatch auto-kick).");
                            PhotonNetwork.LeaveRoom();
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("ForceLeave handling failed: " + e.Message);
                }
                return false; // stop original handling for this event
            }
            return true; // run original for non-force-kick events
        }

        // ------------------------------------------------------------------
        // COLLECTOR + HOST RULE SYNC
        // ------------------------------------------------------------------

        // Leaving the room drops the host rules and restarts the scan under local rules.
        internal static void Postfix_LeaveRoomView()
        {
            // Nothing happens when no host override is active, so leaving a room under local rules
            // keeps the finished scan.
            if (HasHostRuleOverride)
            {
                HasHostRuleOverride = false;
                ActiveRuleKey = "";
                _lastAppliedRuleKey = "";

                if (_collector != null)
                {
                    // Clearing these collector fields discards the scan made under host rules;
                    // EnsureStarted then begins a new one, which reads local settings because the
                    // getter prefixes now pass through.
                    _collector._started = false;
                    _collector._result = null;
                    _collector._error = null;
                    _collector._task = null;
                    _collector.EnsureStarted();
                }
            }
        }

        /// <summary>
        /// Packs the six local verification settings into one string in a fixed order (ignored
        /// GUIDs, name fragments, extra-hashing flag, extensions, max MB, ignore-self), separated
        /// by the 0x1F unit separator so that commas inside the lists stay intact; ApplyHostRuleKey
        /// reads the same order. For example, GUIDs "a,b", no fragments, hashing on, ".dll", 512
        /// and self on give a,b␟␟1␟.dll␟512␟1. With no config the key is empty, and clients skip
        /// empty keys.
        /// </summary>
        internal static string BuildLocalRuleKey()
        {
            if (_localConfig == null) return "";
            string guids = (_localConfig.IgnorePluginGuids.Value ?? "").Trim();
            string fragments = (_localConfig.IgnoreNameContains.Value ?? "").Trim();
            string extraEnabled = _localConfig.EnableExtraFileHashing.Value ? "1" : "0";
            string ext = (_localConfig.ExtraExtensions.Value ?? "").Trim();
            int maxMB = _localConfig.MaxFileSizeMB.Value;
            string self = _localConfig.IgnoreSelf.Value ? "1" : "0";
            return string.Join("\x1F", new string[] { guids, fragments, extraEnabled, ext, maxMB.ToString(), self });
        }

        // Host: include current ignore rules when asking a client to re-hash.
        internal static bool Prefix_SendManifestRequest(int actorNumber, long epoch, string hostFingerprint, ref bool __result)
        {
            try
            {
                string ruleKey = BuildLocalRuleKey();
                // Clients read the rule key from index 3, so this order must stay. A fingerprint
                // longer than MaxContentIdLength (160) is cut, so a 200-character one sends only
                // its first 160, and a null one is sent as empty.
                object[] payload = new object[]
                {
                    MessageCodes.ProtocolVersion,
                    epoch,
                    string.IsNullOrEmpty(hostFingerprint) ? "" : (hostFingerprint.Length > MessageCodes.MaxContentIdLength ? hostFingerprint.Substring(0, MessageCodes.MaxContentIdLength) : hostFingerprint),
                    ruleKey
                };
                RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { actorNumber } };
                // __result takes RaiseEvent's success flag, and returning false skips the original
                // send, so only this four-element request goes out.
                __result = PhotonNetwork.RaiseEvent(MessageCodes.ManifestRequest, payload, options, SendOptions.SendReliable);
                return false;
            }
            catch
            {
                return true; // fall back to original if building payload fails
            }
        }

        // Client: apply host's rule key before scanning (once per new rule key).
        internal static bool Prefix_HandleManifestRequest(EventData photonEvent)
        {
            try
            {
                // Requests with fewer than four elements, such as ones without a rule key, leave
                // the current rules in place and go straight to the original handler.
                object[] values = photonEvent != null ? photonEvent.CustomData as object[] : null;
                if (values != null && values.Length >= 4)
                {
                    string ruleKey = values[3] as string;
                    // An empty key, or one equal to the last applied key, is skipped, so repeated
                    // requests from the same host do not trigger a rescan.
                    if (!string.IsNullOrEmpty(ruleKey) && !string.Equals(_lastAppliedRuleKey, ruleKey, StringComparison.Ordinal))
                    {
                        // The rules are applied before the collector reset so that the restarted
                        // scan reads the host values through the patched getters.
                        ApplyHostRuleKey(ruleKey);
                        _lastAppliedRuleKey = ruleKey;
                        if (_collector != null)
                        {
                            // reset done state so scan re-runs under new rules
                            _collector._started = false;
                            _collector._result = null;
                            _collector._error = null;
                            _collector._task = null;
                            // wait so the scan runs under the host rules before the original handler reports.
                            _collector.EnsureReadyBlocking();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and the original handler still runs, so the client reports
                // under whatever rules are in force.
                Plugin.Log.LogWarning("Host rule sync failed: " + e.Message);
            }
            return true; // original handler continues
        }

        /// <summary>
        /// Splits the key on the 0x1F separator and parses the fields in the order
        /// BuildLocalRuleKey wrote them; a key with fewer than six fields changes nothing. List
        /// fields are split on commas and trimmed, and empty entries are dropped, so " a, ,b"
        /// yields a and b.
        /// </summary>
        internal static void ApplyHostRuleKey(string ruleKey)
        {
            string[] parts = ruleKey.Split(new string[] { "\x1F" }, StringSplitOptions.None);
            if (parts.Length < 6) return;

            HashSet<string> guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string g in parts[0].Split(new string[] { "," }, StringSplitOptions.None))
            {
                string t = g.Trim();
                if (!string.IsNullOrEmpty(t)) guids.Add(t);
            }

            List<string> frags = new List<string>();
            foreach (string f in parts[1].Split(new string[] { "," }, StringSplitOptions.None))
            {
                string t = f.Trim();
                if (!string.IsNullOrEmpty(t)) frags.Add(t);
            }

            bool extraEnabled = parts[2] == "1";
            HashSet<string> ext = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Extensions gain a leading dot when it is missing, so "txt, .cfg" becomes .txt and
            // .cfg, and .repobundle is added whatever the host sent.
            foreach (string rawExt in parts[3].Split(new string[] { "," }, StringSplitOptions.None))
            {
                string t = rawExt.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                if (!t.StartsWith(".")) t = "." + t;
                ext.Add(t);
            }
            ext.Add(".repobundle");

            int maxMB = 512;
            // A field that does not parse leaves maxMB at 0, because TryParse writes 0 on failure,
            // and the clamp then makes it 1; "0" or "-5" also become 1.
            int.TryParse(parts[4], out maxMB);
            if (maxMB < 1) maxMB = 1;

            bool self = parts[5] == "1";

            // The host values are assigned only after all parsing is done, and HasHostRuleOverride
            // is set last.
            HostIgnoredGuids = guids;
            HostIgnoredFragments = frags.ToArray();
            HostEnableExtra = extraEnabled;
            HostExtraExtensions = ext;
            HostMaxFileSizeMB = maxMB;
            HostIgnoreSelf = self;
            ActiveRuleKey = ruleKey;
            HasHostRuleOverride = true;
            Plugin.Log.LogInfo("Applied host verification rules for current room.");
        }

        /// <summary>
        /// Each getter prefix returns a fresh copy of the host value and skips SyncConfig's own
        /// getter, so callers can change the copy without altering the shared host rules; with no
        /// override, the original getter runs.
        /// </summary>
        internal static bool Prefix_GetIgnoredGuids(ref HashSet<string> __result)
        {
            if (!HasHostRuleOverride) return true;
            __result = new HashSet<string>(HostIgnoredGuids, StringComparer.OrdinalIgnoreCase);
            return false;
        }

        internal static bool Prefix_GetIgnoredNameFragments(ref string[] __result)
        {
            if (!HasHostRuleOverride) return true;
            __result = (string[])HostIgnoredFragments.Clone();
            return false;
        }

        internal static bool Prefix_GetExtraExtensions(ref HashSet<string> __result)
        {
            if (!HasHostRuleOverride) return true;
            __result = new HashSet<string>(HostExtraExtensions, StringComparer.OrdinalIgnoreCase);
            return false;
        }

        // Collector: make the snapshot list follow the host rules, then add the loose DLLs.
        internal static void Prefix_Collect(ref IReadOnlyList<ModManifestCollector.PluginSnapshot> snapshots)
        {
            List<ModManifestCollector.PluginSnapshot> list = new List<ModManifestCollector.PluginSnapshot>();
            // The host limit is converted to bytes, so 512 MB gives 536,870,912; Math.Max keeps it
            // at least 1 MB.
            long maxBytes = Math.Max(1, HostMaxFileSizeMB) * 1024L * 1024L;
            foreach (ModManifestCollector.PluginSnapshot snap in snapshots)
            {
                // EnsureStarted took these from the local settings; the host's rules win while
                // they are overridden.
                if (HasHostRuleOverride)
                {
                    // Under host rules, resource entries are dropped when the host turns off extra
                    // hashing and otherwise get maxBytes as their hash cap; this plugin's own
                    // entry is dropped when the host ignores self.
                    if (snap.IsResource && !HostEnableExtra) continue;
                    if (snap.IsResource) snap.MaxHashBytes = maxBytes;
                    if (HostIgnoreSelf && string.Equals(snap.Guid, PluginInfo.Guid, StringComparison.OrdinalIgnoreCase)) continue;
                }
                list.Add(snap);
            }

            // Files already listed count as seen, so no file enters the manifest twice.
            HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModManifestCollector.PluginSnapshot snap in list)
            {
                // Full paths let the checks in AddExtraDllDir match the same file however its path
                // was written.
                if (!string.IsNullOrEmpty(snap.Location)) seenPaths.Add(Path.GetFullPath(snap.Location));
            }
            // These calls go through the getter prefixes, so under a host override the loose DLLs
            // are filtered by the host's ignore lists rather than the local ones.
            HashSet<string> ignGuids = _localConfig.GetIgnoredGuids();
            string[] ignFrags = _localConfig.GetIgnoredNameFragments();
            // Patcher folders are scanned before the DLL search paths, and the search paths in
            // their listed order; this order decides which same-named file keeps an id.
            AddExtraDllDir(list, seenPaths, Paths.PatcherPluginPath, "patcher:", "[Patcher] ", ignGuids, ignFrags);
            foreach (string dir in Paths.DllSearchPaths)
                AddExtraDllDir(list, seenPaths, dir, "dll:", "[DLL] ", ignGuids, ignFrags);
            // Assigning the ref parameter passes the rewritten list to the original Collect in
            // place of its argument.
            snapshots = list;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        internal static void AddExtraDllDir(List<ModManifestCollector.PluginSnapshot> list,
                                            HashSet<string> seenPaths,
                                            string rootDir,
                                            string guidPrefix,
                                            string namePrefix,
                                            HashSet<string> ignGuids,
                                            string[] ignFrags)
        {
            // A missing or empty root is skipped; otherwise every .dll below the root, in any
            // subfolder, is considered.
            if (string.IsNullOrEmpty(rootDir) || !Directory.Exists(rootDir)) return;
            foreach (string file in Directory.EnumerateFiles(rootDir, "*.dll", SearchOption.AllDirectories))
            {
                string full;
                try { full = Path.GetFullPath(file); }
                catch { continue; }
                // A path is marked seen before the ignore checks, so an ignored file is also not
                // picked up again by a later folder.
                if (seenPaths.Contains(full)) continue;
                seenPaths.Add(full);

                // The id comes from the path relative to the root, with forward slashes and in
                // lower case: root ...\patchers and file ...\patchers\Foo\Bar.dll give
                // patcher:foo/bar.dll and the name [Patcher] Foo/Bar.dll. If the full path does
                // not start with the root text, only the file name is used.
                string rel = full.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase)
                    ? full.Substring(rootDir.Length).TrimStart(new char[] { '\\', '/' })
                    : Path.GetFileName(full);
                rel = rel.Replace('\\', '/');
                string keyGuid = guidPrefix + rel.ToLowerInvariant();
                // An id longer than MaxGuidLength is replaced by the prefix plus the 64 hex
                // characters of the SHA-256 of the relative path, for example 8 + 64 = 72
                // characters with patcher:, so the Bound call below never cuts it.
                string guid = keyGuid.Length <= MessageCodes.MaxGuidLength ? keyGuid : (guidPrefix + Sha256Text(rel.ToLowerInvariant()));
                string name = namePrefix + rel;
                // A same-named DLL from an earlier search folder already holds this id and is the
                // one that loads first, so this one is not added.
                if (list.Exists(s => s.Guid == guid)) continue;

                if (ignGuids.Contains(guid)) continue;
                if (IsIgnoredName(name, ignFrags)) continue;

                // A file without readable version info records an empty version.
                string version = "";
                try { version = FileVersionInfo.GetVersionInfo(full).FileVersion ?? ""; }
                catch { }

                ModManifestCollector.PluginSnapshot snap = new ModManifestCollector.PluginSnapshot();
                snap.Guid = Bound(guid, MessageCodes.MaxGuidLength);
                snap.Name = Bound(name, MessageCodes.MaxNameLength);
                snap.Version = Bound(version, MessageCodes.MaxVersionLength);
                snap.Location = full;
                // Loose DLLs carry no module id or assembly name and are marked as resources with
                // no hash size cap; the filter loop in Prefix_Collect has already run when they
                // are added, so its size cap and extra-hashing check are not applied to them.
                snap.ModuleVersionId = System.Guid.Empty;
                snap.AssemblyFullName = "";
                snap.IsResource = true;
                snap.MaxHashBytes = long.MaxValue;
                list.Add(snap);
            }
        }

        /// <summary>
        /// Matches when any non-empty fragment occurs anywhere in the name, ignoring case; a null
        /// list matches nothing.
        /// </summary>
        internal static bool IsIgnoredName(string name, string[] frags)
        {
            if (frags == null) return false;
            foreach (string f in frags)
            {
                if (string.IsNullOrEmpty(f)) continue;
                if (name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Null or empty input becomes empty; longer strings are cut to their first max characters.
        /// </summary>
        internal static string Bound(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// Returns the SHA-256 of the text's UTF-8 bytes as 64 lowercase hex characters; null is
        /// hashed as the empty string.
        /// </summary>
        internal static string Sha256Text(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
