/*
 * Drives the ModSyncChecker plugin end to end with xUnit. Each test builds a game folder with
 * GameFolder, loads the plugin into it through a Session, and runs frames with RunUntil or Frames
 * until a condition holds. Other players come either from Example, which returns a StringBuilder
 * that Session.Says searches for log lines, or from RawPlayer, which records the event codes it
 * receives and sends its own with ToHost. Assertions read the plugin's internal state through
 * Session.Runtime, the marker text of each player-list row through Session.RowText, and the log
 * and config files in the folder. Disposing the Session ends the plugin, as the first test checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ModSyncChecker.Tests
{
    public class LoadAndSettingsTests
    {
        [Fact]
        public void ChainloaderLoadsThePluginWhichPatchesStartUntilItIsDestroyed()
        {
            // The method is looked up before the session starts, so its patch list can be read
            // again after disposal.
            GameFolder folder = new GameFolder();
            MethodInfo start = AccessTools.Method(typeof(MenuPageLobby), "ButtonStart");
            using (new Session(folder))
            {
                Assert.Contains("ModSyncChecker loaded. Host-based integrity checks are ready.", folder.Log);
                Assert.Contains("upgrades installed", folder.Log);
                // The prefix is found by its owner id, so a prefix from any other Harmony instance
                // on ButtonStart doesn't satisfy this check.
                Assert.Contains(Harmony.GetPatchInfo(start).Prefixes, x => x.owner == "com.codex.modsyncchecker");
                // A new folder has no config yet, so this shows that loading writes the file with
                // Chinese keys and strict mode on.
                Assert.Contains("严格模式 = true", File.ReadAllText(Path.Combine(folder.Root, "BepInEx/config/com.codex.modsyncchecker.cfg")));
            }
            // Harmony gives null patch info for a method that no patch touches, so null becomes an
            // empty list and both outcomes pass.
            Assert.Empty(Harmony.GetPatchInfo(start)?.Prefixes ?? new List<Patch>().AsReadOnly());
            Assert.Null(ModSyncRuntime.Instance);
        }

        [Fact]
        public void OldEnglishKeysSeedTheChineseKeysAndLeaveTheFile()
        {
            // A new temp name keeps runs apart. Besides the old English sections, the file holds
            // an unrelated one that must survive the rewrite.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            File.WriteAllLines(path, new[]
            {
                "[Enforcement]", "StrictMode = false", "[Network]", "MaxRetries = 5",
                "[FileIntegrity]", "MaxFileSizeMB = 64", "EnableExtraFileHashing = false", "[Other]", "Kept = 1"
            });
            // Only this Bind and the value reads below touch the file, so the rewrite checked next
            // comes from them.
            SyncConfig settings = SyncConfig.Bind(new ConfigFile(path, false));
            Assert.False(settings.StrictMode.Value);
            Assert.Equal(5, settings.MaxRetries.Value);
            Assert.Equal(64, settings.MaxFileSizeMB.Value);
            // The old false for EnableExtraFileHashing is not carried over and the value reads
            // true, yet that old key still leaves the file like the others.
            Assert.True(settings.EnableExtraFileHashing.Value);
            string text = File.ReadAllText(path);
            Assert.Contains("严格模式 = false", text);
            Assert.Contains("最大重试次数 = 5", text);
            Assert.Contains("Kept = 1", text);
            foreach (string old in new[] { "StrictMode", "MaxRetries", "MaxFileSizeMB", "EnableExtraFileHashing" })
                Assert.DoesNotContain(old, text);
            // A second bind over the rewritten file, with no English keys left, still gives 5, so
            // the migrated value stands on its own.
            Assert.Equal(5, SyncConfig.Bind(new ConfigFile(path, false)).MaxRetries.Value);
        }

        [Fact]
        public void ManifestListsPluginsResourcesAndLooseDllsUnderTheIgnoreRules()
        {
            // Hashing is capped at 1 MB, names containing Skip are dropped, and the plugin's own
            // entry stays in the list. big.bundle is 1536 * 1024 = 1,572,864 bytes, over the cap.
            GameFolder folder = new GameFolder("[资源校验]", "最大哈希文件MB = 1", "[忽略规则]", "忽略名称关键词 = Skip", "忽略本插件 = false")
                .Add("BepInEx/plugins/Pack/manifest.json", "{\"name\":\"CoolPack\",\"version_number\":\"1.2.0\"}")
                .Add("BepInEx/plugins/Pack/Sub/a.repobundle", "a")
                .Add("BepInEx/plugins/Pack/a.repobundle", "same name, other folder")
                .Add("BepInEx/plugins/One/b.bundle", "b")
                .Add("BepInEx/plugins/Two/b.bundle", "same name, no manifest")
                .Add("BepInEx/plugins/Pack/big.bundle", new string('x', 1536 * 1024))
                .Add("BepInEx/plugins/Pack/readme.txt", "not a resource")
                .Add("BepInEx/plugins/SkipPack/s.repobundle", "ignored by name")
                .Add("BepInEx/patchers/Loose.dll", "loose")
                .Add("BepInEx/patchers/SkipMe.dll", "ignored by name")
                .Add("Managed/Game.dll", "game")
                .Add("Corlib/Game.dll", "same name, earlier search folder");
            using (new Session(folder))
            {
                // Corlib is listed first, so of the two Game.dll files the one in Corlib is the
                // one that gets listed. The paths are set before EnsureReadyBlocking so that the
                // scan sees them.
                BepInEx.Paths.DllSearchPaths = new[] { Path.Combine(folder.Root, "Corlib"), Path.Combine(folder.Root, "Managed") };
                ModManifestCollector collector = Session.Runtime._collector;
                collector.EnsureReadyBlocking();
                Dictionary<string, ModManifestEntry> entries = collector.Result.Entries.ToDictionary(x => x.Guid);
                // Keys are lowercased and take the pack name from the manifest when a folder has
                // one, so Pack becomes coolpack, and take the folder name otherwise. The two
                // a.repobundle files stay apart by path, readme.txt is no resource, and both Skip
                // names are gone.
                Assert.Equal(
                    new[] { "com.codex.modsyncchecker", "dll:game.dll", "patcher:loose.dll", "resource:coolpack/a.repobundle", "resource:coolpack/big.bundle",
                        "resource:coolpack/sub/a.repobundle", "resource:one/b.bundle", "resource:two/b.bundle" },
                    entries.Keys.OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal("1.2.23", entries["com.codex.modsyncchecker"].Version);
                Assert.StartsWith("sha256:", entries["com.codex.modsyncchecker"].ContentHash);
                // The display name keeps only the file name under CoolPack, so this entry shows
                // the same name as Pack/a.repobundle while its key differs.
                Assert.Equal("[资源] CoolPack/a.repobundle", entries["resource:coolpack/sub/a.repobundle"].Name);
                Assert.Equal("1.2.0", entries["resource:coolpack/sub/a.repobundle"].Version);
                // Above the cap only the length is recorded: size-only:1572864.
                Assert.Equal("size-only:" + 1536 * 1024, entries["resource:coolpack/big.bundle"].ContentHash);
                Assert.Equal(HashUtil.ComputeFileHash(Path.Combine(folder.Root, "Corlib", "Game.dll")), entries["dll:game.dll"].ContentHash);
                // The stored fingerprint must equal one recomputed from the entries, so the two
                // can't drift apart.
                Assert.Equal(HashUtil.ComputeFingerprint(collector.Result.Entries), collector.Result.Fingerprint);
            }
        }
    }

    public class RoomTests
    {
        [Fact]
        public void HostComparesEachPlayersFilesWithItsOwnAndShowsTheResultInTheRows()
        {
            // The host and the first joiner use AddPacks(false) and the second joiner uses
            // AddPacks(true). The expected differences below show that the changed set alters a,
            // adds b, lacks c and carries another version of o.
            using (Session session = new Session(new GameFolder().AddPacks(false)))
            {
                session.Enter(true);
                session.Example("join", new GameFolder().AddPacks(false));
                // Waiting for the first join fixes the join order, so the matching player takes
                // row 2 and the changed player row 3.
                session.RunUntil(() => PhotonNetwork.PlayerList.Length == 2, "the equal player");
                StringBuilder changed = session.Example("join", new GameFolder().AddPacks(true));
                session.RunUntil(() => Session.RowText(3).StartsWith("[不一致]") && Session.RowText(2).StartsWith("[一致]"), "both results");
                Assert.Equal(PlayerIntegrityState.Match, Session.Runtime._hostState.Get(2).State);
                HostPlayerIntegrity player = Session.Runtime._hostState.Get(3);
                // With four kinds of difference at once, the state is MixedMismatch.
                Assert.Equal(PlayerIntegrityState.MixedMismatch, player.State);
                // The differences are sorted ordinally because only the set of differences is
                // checked, not their order.
                Assert.Equal(
                    new[] { "CONTENT_MISMATCH [资源] CoolPack/a.repobundle 1.0.0", "EXTRA [资源] CoolPack/b.repobundle 1.0.0", "MISSING [资源] CoolPack/c.repobundle 1.0.0", "VERSION_MISMATCH [资源] OtherPack/o.repobundle: 2.0.0 -> 1.0.0" },
                    player.Differences.Select(x => x.ToShortString()).OrderBy(x => x, StringComparer.Ordinal));
                // The changed player's own log must show the host's broadcast with problems=1, so
                // the results reach the players as well.
                session.RunUntil(() => Session.Says(changed, "Received host integrity broadcast: sequence=") && Session.Says(changed, "problems=1"), "the player's copy of the results");
            }
        }

        [Fact]
        public void PlayerRescansUnderTheHostsRulesAndUnderItsOwnAfterLeaving()
        {
            // The host turns resource checks off. The local folder has the changed packs, which
            // would differ from the host's if resources were compared.
            GameFolder hostFolder = new GameFolder("[资源校验]", "启用资源文件校验 = false").AddPacks(false);
            using (Session session = new Session(new GameFolder().AddPacks(true), Session.FreePort()))
            {
                StringBuilder host = session.Example("host", hostFolder);
                session.RunUntil(() => Session.Says(host, "Room entered"), "the host's room");
                session.Enter(false);
                ModSyncRuntime runtime = Session.Runtime;
                // This player joins after the host and so is actor 2. Its result comes back from
                // the host into the client state.
                session.RunUntil(() => runtime._clientState.Players.Any(x => x.ActorNumber == 2 && x.State == PlayerIntegrityState.Match), "the host's result");
                Assert.True(SyncUpgrades.HasHostRuleOverride);
                // Under the host's rules the local rescan lists no resource entries, which is why
                // the changed packs still count as a match.
                Assert.DoesNotContain(runtime._collector.Result.Entries, x => x.Guid.StartsWith("resource:"));
                Assert.Equal("[一致] 44ms", Session.RowText(2));
                Assert.Contains("Joined player proactively submitted manifest summary to host", session.Folder.Log);

                // Leaving ends the host override, and the wait lasts until the rescan under the
                // local rules is ready.
                PhotonNetwork.LeaveRoom();
                session.RunUntil(() => !runtime._roomActive && runtime._collector.IsReady, "the rescan under the local rules");
                Assert.False(SyncUpgrades.HasHostRuleOverride);
                Assert.Empty(runtime._clientState.Players);
                // The local rules hash resources again. AddPacks(true) gives a, b and o, so there
                // are three.
                Assert.Equal(3, runtime._collector.Result.Entries.Count(x => x.Guid.StartsWith("resource:")));
            }
        }

        [Fact]
        public void AutoKickSendsTheKickEventAndDropsAPlayerWhoseModsStillDiffer()
        {
            // Auto-kick is on with a one-second wait, and the joiner brings the changed packs, so
            // the mismatch still holds when the wait ends.
            GameFolder folder = new GameFolder("[强制规则]", "自动踢出不匹配玩家 = true", "踢出等待秒数 = 1").AddPacks(false);
            using (Session session = new Session(folder))
            {
                session.Enter(true);
                StringBuilder player = session.Example("join", new GameFolder().AddPacks(true));
                session.RunUntil(() => Session.Says(player, "Disconnected by host (MOD mismatch auto-kick)."), "the kicked player's leaving");
                // Only the host is left once the kicked player is gone.
                session.RunUntil(() => PhotonNetwork.PlayerList.Length == 1, "the drop");
                Assert.Contains("Auto-kicked Player 2 after confirmed mismatch.", folder.Log);
            }
        }
    }

    public class LobbyTests
    {
        [Fact]
        public void MarkersStandOnceBeforeEachPingAndAClickReportsThatRowsPlayer()
        {
            using (Session session = new Session(new GameFolder()))
            {
                session.Enter(true);
                // The first raw player, actor 2, never answers. The second, actor 3, gets a bad
                // reply below.
                session.Raw(false);
                RawPlayer broken = session.Raw(false);
                session.RunUntil(() => broken.Events.Any(x => x.Code == 181), "the host's request to player 3");
                // The reply is unusable, so actor 3 ends with [无响应] while silent actor 2 keeps
                // [校验中].
                broken.ToHost(182, 2, "malformed");
                session.RunUntil(() => Session.RowText(3).StartsWith("[无响应]"), "the unavailable marker");
                // Ten more frames of refreshing must not add a second marker, so each row shows
                // one marker and then its ping text.
                session.Frames(10);
                Assert.Equal("[一致] 37ms", Session.RowText(1));
                Assert.Equal("[校验中] 44ms", Session.RowText(2));
                Assert.Equal("[无响应] 51ms", Session.RowText(3));

                List<int> clicked = new List<int>();
                Session.Runtime._playerListStatusUi.StatusClicked += clicked.Add;
                // The click on row 3 reaches StatusClicked with 3 after one frame.
                Game.Click(3);
                session.Frames(1);
                Assert.Equal(new[] { 3 }, clicked);
                // Restore takes the markers off and leaves the bare ping text.
                Session.Runtime._playerListStatusUi.Restore();
                Assert.Equal("44ms", Session.RowText(2));
            }
        }

        [Fact]
        public void StrictModeHoldsStartBackAndForceStartRunsItOnce()
        {
            // Console output is captured to see whether the start line is printed. The old writer
            // is put back in finally, even when an assertion fails.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            using (Session session = new Session(new GameFolder("[强制规则]", "允许危险强制开始 = true")))
            {
                session.Enter(true);
                // This raw player never answers, so its check can't finish and strict mode has a
                // reason to hold Start back.
                session.Raw(false);
                session.RunUntil(() => Session.Runtime._hostState.Get(2) != null && Session.Runtime._collector.IsReady, "the unanswered player's row");
                // Synchronized serialises writes that come from any thread.
                Console.SetOut(TextWriter.Synchronized(output));
                try
                {
                    Game.Lobby.ButtonStart();
                    // One frame lets the dialog appear with its two choices.
                    session.Frames(1);
                    Assert.Contains("[1] 仍然开始（强制）", GUI.Shown);
                    Assert.Contains("[2] 返回检查", GUI.Shown);
                    // Choosing to return to the check closes the dialog without starting the game.
                    GUI.PressButton(2);
                    session.Frames(2);
                    Assert.Equal(string.Empty, GUI.Shown);
                    Assert.DoesNotContain("The game starts.", output.ToString());

                    Game.Lobby.ButtonStart();
                    session.Frames(1);
                    // Choosing the forced start lets the held start go through.
                    GUI.PressButton(1);
                    session.Frames(2);
                }
                finally
                {
                    Console.SetOut(console);
                }
                // Exactly one start line must appear: the forced start runs once, and the attempt
                // that was sent back runs not at all.
                Assert.Single(Regex.Matches(output.ToString(), "The game starts\\."));
                Assert.Equal(string.Empty, GUI.Shown);
            }
        }
    }

    public class HostRuleTests
    {
        [Fact]
        public void UnansweredRequestsAreRetriedThenMarkThePlayerUnavailable()
        {
            // First timeout 1 s, retry interval 1 s and one retry.
            using (Session session = new Session(new GameFolder("[网络校验]", "首次超时秒数 = 1", "重试间隔秒数 = 1", "最大重试次数 = 1")))
            {
                session.Enter(true);
                RawPlayer raw = session.Raw(false);
                session.RunUntil(() => Session.Runtime._hostState.Get(2)?.State == PlayerIntegrityState.Unavailable, "the timeout");
                // One first request plus one retry gives 1 + 1 = 2 requests, and then the player
                // is marked unavailable with a timeout summary.
                Assert.Equal(2, raw.Events.Count(x => x.Code == 181));
                Assert.Contains("超时", Session.Runtime._hostState.Get(2).Summary);
            }
        }

        [Fact]
        public void MalformedStaleAndUnaskedDataIsRejected()
        {
            // A 30-second timeout keeps retries out of the way while the bad data is sent.
            using (Session session = new Session(new GameFolder("[网络校验]", "首次超时秒数 = 30")))
            {
                session.Enter(true);
                RawPlayer raw = session.Raw(false);
                session.RunUntil(() => raw.Events.Any(x => x.Code == 181), "the host's request");
                // The epoch is the second value of the host's request and is sent back in the
                // messages below.
                long epoch = (long)((object[])raw.Events.First(x => x.Code == 181).CustomData)[1];
                HostPlayerIntegrity player = Session.Runtime._hostState.Get(2);
                object[] entry = { "guid", "Name", "1.0", "sha256:00" };

                // First comes a report for the previous epoch, then one with the current epoch and
                // nothing after it. The summary waited on is the malformed-report one, and no
                // entry count is kept (-1).
                raw.ToHost(182, 2, epoch - 1, "ffff", 1);
                raw.ToHost(182, 2, epoch);
                session.RunUntil(() => player.Summary.Contains("清单报告格式无效"), "the malformed report");
                Assert.Equal(-1, player.ReportedEntryCount);

                // The chunk arrives while no report has been accepted, so it is named unasked.
                raw.ToHost(180, 2, "ffff", 1);
                raw.ToHost(183, 2, epoch, 0, 1, new object[] { entry });
                session.RunUntil(() => player.Summary.Contains("收到未请求的清单分块"), "the unasked chunk");

                // This time a well-formed report promising one entry comes first. The chunk after
                // it differs from the unasked one only in a 0 where that one had 1, and it is
                // rejected as malformed.
                raw.ToHost(182, 2, epoch, "ffff", 1);
                raw.ToHost(183, 2, epoch, 0, 0, new object[] { entry });
                session.RunUntil(() => player.Summary.Contains("清单分块格式无效"), "the malformed chunk");
            }
        }

        [Fact]
        public void ANewMasterTakesANewEpochAndChecksTheRoom()
        {
            using (Session session = new Session(new GameFolder()))
            {
                // The raw player enters first and is master as actor 1. This player becomes actor
                // 2.
                RawPlayer master = session.Raw(true);
                session.Enter(false);
                ModSyncRuntime runtime = Session.Runtime;
                session.RunUntil(() => runtime._roomActive && runtime._masterActor == 1, "the room view");
                long epoch = runtime._epoch;
                // When the master leaves, the master role passes here, and the new host must take
                // a new epoch and check the room, itself included.
                master.Client.OpLeaveRoom();
                session.RunUntil(() => runtime._hostState.Get(2)?.State == PlayerIntegrityState.Match, "the new host's check");
                Assert.NotEqual(epoch, runtime._epoch);
                // The runtime and the host state agree on the new epoch.
                Assert.Equal(runtime._epoch, runtime._hostState.Epoch);
                Assert.Contains("Master client migrated to this player", session.Folder.Log);
            }
        }
    }

    public class TextWireTests
    {
        [Fact]
        public void SnapshotsRoundTripAndReportsMustMatchTheirCountAndFingerprint()
        {
            // The nickname and summary below hold |, % and a newline, and they must survive the
            // round trip through the text format unchanged.
            IntegrityWire.SnapshotData snapshot = new IntegrityWire.SnapshotData { Epoch = 7, Sequence = 3 };
            snapshot.Players.Add(new IntegrityWire.SnapshotPlayerData
            {
                ActorNumber = 2, Nickname = "A|b%", State = PlayerIntegrityState.MixedMismatch, Summary = "two\nlines", VersionCount = 1,
                Differences = { new IntegrityDifference { Type = IntegrityDifferenceType.VersionMismatch, Guid = "g", Name = "n", HostVersion = "1", ClientVersion = "2" } }
            });
            snapshot.Players.Add(new IntegrityWire.SnapshotPlayerData { ActorNumber = 3, Nickname = "B", State = PlayerIntegrityState.Match, Summary = "ok" });
            Assert.True(IntegrityWire.TryParseSnapshot(IntegrityWire.BuildSnapshot(snapshot), out IntegrityWire.SnapshotData parsed));
            Assert.Equal(new[] { 2, 3 }, parsed.Players.Select(x => x.ActorNumber));
            Assert.Equal("A|b%", parsed.Players[0].Nickname);
            Assert.Equal("two\nlines", parsed.Players[0].Summary);
            Assert.Equal(PlayerIntegrityState.MixedMismatch, parsed.Players[0].State);
            IntegrityDifference difference = parsed.Players[0].Differences.Single();
            Assert.Equal(("g", "n", "1", "2"), (difference.Guid, difference.Name, difference.HostVersion, difference.ClientVersion));

            // There are four entries: two distinct fingerprints, bb and AA, a lower-case repeat of
            // AA, and an empty fingerprint.
            List<ModIntegrityEntry> entries = new List<ModIntegrityEntry>
            {
                new ModIntegrityEntry { Fingerprint = "bb", Name = "B", Version = "1" },
                new ModIntegrityEntry { Fingerprint = "AA", Name = "A", Version = "2" },
                new ModIntegrityEntry { Fingerprint = "aa", Name = "repeat", Version = "9" },
                new ModIntegrityEntry { Fingerprint = "", Name = "none", Version = "0" }
            };
            // The expected fingerprint hashes each counted entry as fingerprint, NUL, version and
            // newline, with AA before bb. The repeat aa and the empty entry don't count, which
            // gives EntryCount 2.
            string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("AA\u00002\nbb\u00001\n")));
            IntegrityWire.SessionReportData report = new IntegrityWire.SessionReportData { Epoch = 7, ActorNumber = 2, Fingerprint = fingerprint, EntryCount = 2, Entries = entries };
            Assert.True(IntegrityWire.TryParseSessionReport(IntegrityWire.BuildSessionReport(report), out IntegrityWire.SessionReportData parsedReport));
            // All four entries come back in the order they were sent, because only the fingerprint
            // and the count leave out the repeat and the empty entry.
            Assert.Equal(new[] { "bb", "AA", "aa", "" }, parsedReport.Entries.Select(x => x.Fingerprint));

            // A count of 3 no longer matches the two counted entries.
            report.EntryCount = 3;
            Assert.False(IntegrityWire.TryParseSessionReport(IntegrityWire.BuildSessionReport(report), out _));
            report.EntryCount = 2;
            // Changing a version changes the hash, so the fingerprint no longer matches.
            entries[0].Version = "tampered";
            Assert.False(IntegrityWire.TryParseSessionReport(IntegrityWire.BuildSessionReport(report), out _));

            // Input that doesn't decompress is refused, and so is data that decompresses to bytes
            // that aren't valid UTF-8.
            Assert.False(IntegrityWire.TryParseSessionReport(new byte[] { 0xFF }, out _));
            MemoryStream invalidUtf8 = new MemoryStream();
            // leaveOpen keeps the memory stream readable, and disposing the DeflateStream first
            // flushes the compressed byte into it.
            using (DeflateStream deflate = new DeflateStream(invalidUtf8, CompressionMode.Compress, true))
                deflate.Write(new byte[] { 0xFF }, 0, 1);
            Assert.False(IntegrityWire.TryParseSessionReport(invalidUtf8.ToArray(), out _));
        }
    }
}
