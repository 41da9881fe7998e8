// The game's part: starts the plugin as BepInEx does in the game, puts it in a Photon room on the
// loopback relay, keeps the lobby's player list in step with the room, runs about 30 frames a
// second and gives the lobby's buttons and mouse to typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        private const string Usage =
            "usage: Example host|join [--game FOLDER] [--name NAME] [--address 127.0.0.1] [--port 5055] [--room lobby]\n" +
            "commands: start | click N | press K | leave | quit";

        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "host" && args[0] != "join"))
            {
                Console.WriteLine(Usage);
                return 2;
            }
            bool host = args[0] == "host";
            string address = Option(args, "--address", "127.0.0.1");
            // A port that is not a number makes int.Parse throw FormatException out of Main; the
            // other options are taken as written.
            int port = int.Parse(Option(args, "--port", "5055"));
            string room = Option(args, "--room", "lobby");
            if (host)
            {
                // The relay must be listening before ConnectToMaster below, because the stub
                // client connects synchronously. The host's own client then connects to it in the
                // same process like any other player.
                new PhotonRelay(address, port).Start();
                Console.WriteLine("Room relay listening on " + address + ":" + port + ".");
            }

            // Game.Start runs before ConnectToMaster. ConnectToMaster builds a fresh client and
            // moves the callback targets registered so far onto it, so a target added while the
            // plugins load still receives events.
            Game.Start(Option(args, "--game", Directory.GetCurrentDirectory()));
            // The name is set before connecting. ConnectToMaster copies it to the new client, and
            // CreateRoom or JoinRoom send it in the join message.
            PhotonNetwork.NickName = Option(args, "--name", host ? "Host" : "Player");
            PhotonNetwork.ConnectToMaster(address, port, "example");
            // The relay refuses to create a room that exists and to join one that does not. A join
            // started before the host has created the room therefore only prints the relay's
            // error, at the next frame's Service.
            if (host) PhotonNetwork.CreateRoom(room);
            else PhotonNetwork.JoinRoom(room);

            // Commands are read on a background thread, so the blocking ReadLine never stalls
            // frames. They run on the main thread between frames, the same thread on which Service
            // applies Photon's messages.
            ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
            // When input ends, ReadLine gives null and the thread stops; the game keeps running
            // without commands.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Enqueue(line.Trim());
            }) { IsBackground = true }.Start();

            // Each pass runs every queued command, then one frame, then sleeps 33 ms. The frame's
            // own time comes on top of that, so the rate stays at or below about 30 frames a
            // second.
            while (true)
            {
                while (commands.TryDequeue(out string command))
                {
                    // quit returns at once, so commands queued after it are never run.
                    if (command == "quit")
                    {
                        Game.Quit();
                        return 0;
                    }
                    Run(command);
                }
                Game.RunFrame();
                Thread.Sleep(33);
            }
        }

        private static void Run(string command)
        {
            // Splitting drops runs of spaces, so an empty line has no words and is ignored
            // silently. For example, "click 2" calls Game.Click(2), while "click x" or "start now"
            // prints the usage.
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "start") Game.Lobby.ButtonStart();
            else if (words.Length == 1 && words[0] == "leave") PhotonNetwork.LeaveRoom();
            else if (words.Length == 2 && words[0] == "click" && int.TryParse(words[1], out int actor)) Game.Click(actor);
            else if (words.Length == 2 && words[0] == "press" && int.TryParse(words[1], out int button)) GUI.PressButton(button);
            else if (words.Length > 0) Console.WriteLine(Usage);
        }

        private static string Option(string[] args, string name, string fallback)
        {
            // Only the first occurrence of a flag counts. A flag with nothing after it falls back:
            // ["host","--port"] gives "5055". The next word is taken even if it is another flag,
            // so "--name --port" gives the name "--port".
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }
    }

    /// <summary>The game around the plugin: BepInEx's folders, the lobby page and its player rows.</summary>
    public static class Game
    {
        /// <summary>
        /// Rows are keyed by Photon actor number. Printed holds the last ping text written for each
        /// actor, so only changes are printed.
        /// </summary>
        private static readonly Dictionary<int, MenuPlayerListed> Rows = new Dictionary<int, MenuPlayerListed>();
        private static readonly Dictionary<int, string> Printed = new Dictionary<int, string>();

        /// <summary>
        /// Lobby stays null until Start has run; AddRow, RemoveRow and Quit all use it.
        /// </summary>
        public static MenuPageLobby Lobby { get; private set; }

        /// <summary>Sets BepInEx's paths from the game folder, runs the chainloader and builds the lobby.</summary>
        public static void Start(string gameFolder)
        {
            // All BepInEx paths sit under the game folder's BepInEx directory, with its Managed
            // folder as the only DLL search path.
            string bepInEx = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            Paths.BepInExRootPath = bepInEx;
            Paths.ConfigPath = Path.Combine(bepInEx, "config");
            Paths.PluginPath = Path.Combine(bepInEx, "plugins");
            Paths.PatcherPluginPath = Path.Combine(bepInEx, "patchers");
            Paths.DllSearchPaths = new[] { Path.Combine(Path.GetFullPath(gameFolder), "Managed") };
            // The folders are created before Chainloader.Start, so they exist on a first run with
            // an empty game folder.
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.PatcherPluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Chainloader.Start();

            // The rows are parented to this page in AddRow, so their positions are relative to it.
            GameObject page = new GameObject("Lobby Page", typeof(RectTransform));
            ((RectTransform)page.transform).anchoredPosition = new Vector2(960f, 540f);
            MenuPage menuPage = page.AddComponent<MenuPage>();
            menuPage.pageActive = true;
            Lobby = page.AddComponent<MenuPageLobby>();
            Lobby.menuPage = menuPage;
            // The static instances point at these objects so that code reading
            // MenuPageLobby.instance or MenuManager.instance finds them; Quit sets both back to
            // null.
            MenuPageLobby.instance = Lobby;
            MenuManager.instance = new GameObject("Menu Manager").AddComponent<MenuManager>();
        }

        /// <summary>Photon's dispatch, the lobby rows, then the engine's frame.</summary>
        public static void RunFrame()
        {
            // The order matters. Service applies the relay's roster first, SyncRows mirrors the
            // new PlayerList into rows, and the frame then runs with those rows. Any ping text
            // that is new or changed is printed last; a row added this frame has no Printed entry,
            // so its text is always printed once.
            PhotonNetwork.NetworkingClient.Service();
            SyncRows();
            FrameLoop.RunFrame();
            foreach (KeyValuePair<int, MenuPlayerListed> row in Rows)
            {
                string text = row.Value.pingText.text;
                if (Printed.TryGetValue(row.Key, out string last) && last == text) continue;
                Printed[row.Key] = text;
                // The nickname comes from the PhotonView that AddRow put on the row's avatar with
                // the player as Owner.
                Console.WriteLine("Player " + row.Key + " (" + row.Value.playerAvatar.GetComponent<PhotonView>().Owner.NickName + "): " + text);
            }
        }

        /// <summary>Moves the mouse onto the first glyph of player N's ping text and clicks.</summary>
        public static void Click(int actor)
        {
            if (!Rows.TryGetValue(actor, out MenuPlayerListed row))
            {
                Console.WriteLine("No row for player " + actor + ".");
                return;
            }
            TextMeshProUGUI text = row.pingText;
            // Forcing the mesh update fills textInfo for text set since the last frame. Glyph
            // corners are relative to the text's rect, so their midpoint is added to the rect's
            // screen position. With the origin at (1260,740) and a glyph from (0,-10) to (10,10),
            // the mouse goes to (1265,740).
            text.ForceMeshUpdate(false, false);
            TMP_CharacterInfo glyph = text.textInfo.characterInfo[0];
            Vector2 origin = SemiFunc.UIGetRectTransformPositionOnScreen(text.rectTransform, false);
            Input.mousePosition = new Vector3(origin.x + (glyph.bottomLeft.x + glyph.topRight.x) / 2f, origin.y + (glyph.bottomLeft.y + glyph.topRight.y) / 2f, 0f);
            // The button is pressed after the mouse has moved, so the click lands on the glyph.
            Input.PressMouseButton();
        }

        /// <summary>Destroys the plugins' GameObjects and the lobby, and leaves Photon.</summary>
        public static void Quit()
        {
            // The plugins are destroyed first, while the lobby and its rows still exist. Rows,
            // lobby and menu manager follow, and Photon is disconnected last.
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values) Object.Destroy(plugin.Instance.gameObject);
            // The keys are copied because RemoveRow changes Rows while the loop runs.
            foreach (int actor in Rows.Keys.ToList()) RemoveRow(actor);
            Object.Destroy(Lobby.gameObject);
            Object.Destroy(MenuManager.instance.gameObject);
            MenuPageLobby.instance = null;
            MenuManager.instance = null;
            PhotonNetwork.Disconnect();
        }

        private static void SyncRows()
        {
            // This reconciles Rows with PlayerList. With rows {1,2} and players [1,3], row 2 is
            // removed and row 3 is added. Outside a room PlayerList is empty, so every row is
            // removed, as after leave.
            Player[] players = PhotonNetwork.PlayerList;
            foreach (int actor in Rows.Keys.Where(x => players.All(p => p.ActorNumber != x)).ToList()) RemoveRow(actor);
            // PlayerList is sorted by actor number, so new rows are added in that order.
            foreach (Player player in players.Where(p => !Rows.ContainsKey(p.ActorNumber))) AddRow(player);
        }

        private static void AddRow(Player player)
        {
            // The avatar is not a child of the row; its only job here is to carry the PhotonView
            // whose Owner names the player.
            GameObject avatar = new GameObject("Player Avatar " + player.ActorNumber);
            avatar.AddComponent<PhotonView>().Owner = player;
            GameObject rowObject = new GameObject("Menu Player Listed " + player.ActorNumber, typeof(RectTransform));
            // The row's height depends on how many rows exist when it is added: 200 for the first,
            // 160 for the second. It is not recomputed when a row is removed.
            rowObject.transform.SetParent(Lobby.transform, false);
            ((RectTransform)rowObject.transform).anchoredPosition = new Vector2(0f, 200f - 40f * Rows.Count);
            GameObject ping = new GameObject("Ping", typeof(RectTransform));
            ping.transform.SetParent(rowObject.transform, false);
            RectTransform pingRect = (RectTransform)ping.transform;
            // The ping text sits 300 units right of its row in a 200 by 30 box; Click aims inside
            // this text.
            pingRect.anchoredPosition = new Vector2(300f, 0f);
            pingRect.sizeDelta = new Vector2(200f, 30f);
            MenuPlayerListed row = rowObject.AddComponent<MenuPlayerListed>();
            row.playerAvatar = avatar.AddComponent<PlayerAvatar>();
            row.pingText = ping.AddComponent<TextMeshProUGUI>();
            // The ping text is derived from the actor number: actor 1 shows "37ms" and actor 2
            // shows "44ms".
            row.pingText.text = (30 + 7 * player.ActorNumber) + "ms";
            // The row is added to both the lobby's list and Rows; RemoveRow undoes both.
            Lobby.menuPlayerListedList.Add(row);
            Rows.Add(player.ActorNumber, row);
        }

        private static void RemoveRow(int actor)
        {
            // The indexer throws KeyNotFoundException for an unknown actor; Quit and SyncRows only
            // pass keys taken from Rows.
            MenuPlayerListed row = Rows[actor];
            Rows.Remove(actor);
            // Dropping the Printed entry means a row later added under the same actor number
            // prints its text afresh.
            Printed.Remove(actor);
            Lobby.menuPlayerListedList.Remove(row);
            // The avatar is destroyed separately because it was never parented under the row.
            Object.Destroy(row.playerAvatar.gameObject);
            Object.Destroy(row.gameObject);
        }
    }
}
