/*
 * Test scaffolding that builds a throwaway game folder holding the built plugin and its config,
 * runs the game with the plugin in this process against a local Photon relay, and lets tests add
 * hand-driven clients or start the example as child processes. A Session owns the relay it starts,
 * its raw players and its child processes, and releases them all in Dispose. Tests join a room
 * with Enter or Raw, then advance with RunUntil or Frames, which service every raw client and then
 * run one game frame, so events flow both ways. Parallel test runs are disabled, since Game and
 * PhotonNetwork are reached through static members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModSyncChecker.Tests
{
    /// <summary>A game folder with the built plugin installed in BepInEx/plugins.</summary>
    internal sealed class GameFolder
    {
        /// <summary>
        /// Each instance gets its own folder under the temp path, so repeated runs never share
        /// files.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "msc-" + Guid.NewGuid().ToString("N"));

        internal GameFolder(params string[] settings)
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "plugins"));
            // The assembly containing Plugin is installed under a fixed file name.
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(Root, "BepInEx", "plugins", "ModSyncChecker.dll"));
            // Each settings string becomes one config line; with no settings the file is empty.
            File.WriteAllLines(Path.Combine(Root, "BepInEx", "config", "com.codex.modsyncchecker.cfg"), settings);
        }

        /// <summary>
        /// Reads the file again on every access and throws if the game has not written
        /// LogOutput.log yet.
        /// </summary>
        internal string Log { get { return File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log")); } }

        internal GameFolder Add(string path, string content)
        {
            string full = Path.Combine(Root, path);
            // Parent folders are created first, so nested paths such as
            // "BepInEx/plugins/Pack/a.repobundle" work; existing files are overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, content);
            return this;
        }

        /// <summary>Two packs; a changed set differs by content, one more, one fewer and a version.</summary>
        internal GameFolder AddPacks(bool changed)
        {
            Add("BepInEx/plugins/Pack/manifest.json", "{\"name\":\"CoolPack\",\"version_number\":\"1.0.0\"}");
            Add("BepInEx/plugins/Pack/a.repobundle", changed ? "changed" : "a");
            // The changed set swaps c.repobundle for b.repobundle, so one file is missing and one
            // is extra.
            Add(changed ? "BepInEx/plugins/Pack/b.repobundle" : "BepInEx/plugins/Pack/c.repobundle", "x");
            // OtherPack is 2.0.0 in the base set and 1.0.0 in the changed set.
            Add("BepInEx/plugins/Other/manifest.json", "{\"name\":\"OtherPack\",\"version_number\":\"" + (changed ? "1.0.0" : "2.0.0") + "\"}");
            return Add("BepInEx/plugins/Other/o.repobundle", "o");
        }
    }

    /// <summary>A player of the room that the test drives by hand.</summary>
    internal sealed class RawPlayer : IOnEventCallback
    {
        internal readonly LoadBalancingClient Client = new LoadBalancingClient();
        /// <summary>
        /// Filled by OnEvent only while Client.Service runs, which happens inside Session.Frames on
        /// the test thread.
        /// </summary>
        internal readonly List<EventData> Events = new List<EventData>();

        public void OnEvent(EventData photonEvent) { Events.Add(photonEvent); }

        internal void ToHost(byte code, params object[] payload)
        {
            // The whole payload array goes reliably to the master client only.
            Client.OpRaiseEvent(code, payload, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }
    }

    /// <summary>The plugin started by the example's game part in this process, in a room on the relay.</summary>
    internal sealed class Session : IDisposable
    {
        private readonly PhotonRelay _relay;
        private readonly List<RawPlayer> _raw = new List<RawPlayer>();
        private readonly List<Process> _children = new List<Process>();
        internal readonly int Port;
        internal readonly GameFolder Folder;

        /// <summary>Starts the relay unless one runs at port; then the game with the plugin.</summary>
        internal Session(GameFolder folder, int port = 0)
        {
            // Port 0 means a new relay on a port the OS picks; otherwise a relay is expected at
            // port, _relay stays null and Dispose leaves it running.
            if (port == 0)
            {
                _relay = new PhotonRelay("127.0.0.1", 0);
                _relay.Start();
                port = _relay.Port;
            }
            Port = port;
            Folder = folder;
            Game.Start(folder.Root);
        }

        internal static ModSyncRuntime Runtime { get { return ModSyncRuntime.Instance; } }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 lets the OS pick a free port, which is read and released again.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal void Enter(bool create)
        {
            PhotonNetwork.NickName = create ? "Host" : "Player";
            PhotonNetwork.ConnectToMaster("127.0.0.1", Port, "test");
            // create decides whether this client makes room "room" or joins it; RunUntil then
            // pumps frames until it is inside.
            if (create) PhotonNetwork.CreateRoom("room");
            else PhotonNetwork.JoinRoom("room");
            RunUntil(() => PhotonNetwork.InRoom, "in room");
        }

        internal RawPlayer Raw(bool create)
        {
            RawPlayer raw = new RawPlayer();
            _raw.Add(raw);
            // Nicknames run Raw1, Raw2 and so on, because the count is taken after the add.
            raw.Client.NickName = "Raw" + _raw.Count;
            // Registered before Connect, so no event is delivered before Events can record it.
            raw.Client.AddCallbackTarget(raw);
            raw.Client.Connect("127.0.0.1", Port);
            if (create) raw.Client.OpCreateRoom("room");
            else raw.Client.OpJoinRoom("room");
            RunUntil(() => raw.Client.InRoom, "raw player in room");
            return raw;
        }

        /// <summary>Starts the example in another process; its output is collected.</summary>
        internal StringBuilder Example(string mode, GameFolder folder)
        {
            StringBuilder output = new StringBuilder();
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet")
                {
                    ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Example.dll"), mode, "--game", folder.Root, "--port", Port.ToString(), "--room", "room" },
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
            // Output lines arrive on another thread, so appends and Says both lock the same
            // builder.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.Start();
            process.BeginOutputReadLine();
            // Kept so that Dispose can kill each child together with its process tree.
            _children.Add(process);
            return output;
        }

        internal static bool Says(StringBuilder output, string text)
        {
            lock (output) return output.ToString().Contains(text);
        }

        /// <summary>Runs the game's frames until the condition holds, for at most 30 seconds.</summary>
        internal void RunUntil(Func<bool> condition, string what)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > 30) throw new Xunit.Sdk.XunitException("Timed out waiting for " + what);
                Frames(1);
                // The pause gives the relay and child processes time to work between frames.
                Thread.Sleep(10);
            }
        }

        internal void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Raw clients are serviced before each game frame, so their sends and received
                // events keep pace with the game.
                foreach (RawPlayer raw in _raw) raw.Client.Service();
                Game.RunFrame();
            }
        }

        internal static string RowText(int actor)
        {
            // Finds the lobby row whose avatar's PhotonView owner has this actor number; with no
            // such row the text is empty.
            MenuPlayerListed row = Game.Lobby.menuPlayerListedList
                .FirstOrDefault(x => x.playerAvatar.GetComponent<PhotonView>().Owner.ActorNumber == actor);
            return row == null ? string.Empty : row.pingText.text;
        }

        public void Dispose()
        {
            // The game quits first, then raw clients disconnect and children are killed, and an
            // owned relay stops last.
            Game.Quit();
            foreach (RawPlayer raw in _raw) raw.Client.Disconnect();
            foreach (Process child in _children) child.Kill(true);
            if (_relay != null) _relay.Stop();
        }
    }
}
