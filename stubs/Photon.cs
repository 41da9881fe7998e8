// Stand-in for Photon PUN and Photon Realtime (the game's networking): PhotonNetwork, PhotonView,
// Player, Room, the event types, and a LoadBalancingClient that talks to the loopback PhotonRelay
// in place of Photon's servers. What the relay sends is queued, and Service applies it on the
// game's main thread, as PUN dispatches: player list and master changes, then events to the
// callback targets, in the order they came.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        /// <summary>
        /// SendReliable carries no settings here, while in Photon it selects reliable delivery;
        /// every message goes over the relay's TCP stream in this stub anyway.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public sealed class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; internal set; }
        /// <summary>
        /// Setting NickName only changes this object; in PUN the local player's new name is also
        /// sent to the others in the room.
        /// </summary>
        public string NickName { get; set; }
    }

    public sealed class Room
    {
        internal Room(string name) { Name = name; }

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
    }

    /// <summary>One player's connection to the relay.</summary>
    public sealed class LoadBalancingClient
    {
        private readonly ConcurrentQueue<Action> _incoming = new ConcurrentQueue<Action>();
        private readonly List<object> _callbackTargets = new List<object>();
        private readonly object _sendLock = new object();
        private TcpClient _tcp;
        private BinaryWriter _writer;

        public string NickName { get; set; } = string.Empty;
        public Player LocalPlayer { get; private set; } = new Player(-1, string.Empty);
        public Room CurrentRoom { get; private set; }
        public bool IsConnected { get; private set; }
        public bool InRoom { get { return CurrentRoom != null; } }

        public bool Connect(string address, int port)
        {
            _tcp = new TcpClient { NoDelay = true };
            // The connection is made synchronously, so an unreachable relay throws SocketException
            // out of Connect. PUN connects in the background and reports the failure through
            // OnDisconnected callbacks.
            _tcp.Connect(address, port);
            _writer = new BinaryWriter(_tcp.GetStream());
            IsConnected = true;
            BinaryReader reader = new BinaryReader(_tcp.GetStream());
            new Thread(() => Receive(reader)) { IsBackground = true, Name = "Photon relay client" }.Start();
            return true;
        }

        public bool OpCreateRoom(string roomName) { return Send(RelayWire.Join, w => { w.Write(roomName); w.Write(true); w.Write(NickName ?? string.Empty); }); }
        public bool OpJoinRoom(string roomName) { return Send(RelayWire.Join, w => { w.Write(roomName); w.Write(false); w.Write(NickName ?? string.Empty); }); }
        public bool OpLeaveRoom() { return InRoom && Send(RelayWire.Leave, w => { }); }
        internal bool CloseConnection(int actorNumber) { return InRoom && Send(RelayWire.Close, w => w.Write(actorNumber)); }

        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            int[] targets = options.TargetActors ?? new int[0];
            return InRoom && Send(RelayWire.Raise, w =>
            {
                w.Write(eventCode);
                w.Write(options.TargetActors != null);
                w.Write((byte)options.Receivers);
                w.Write(targets.Length);
                foreach (int actor in targets) w.Write(actor);
                // Values that RelayWire.WriteValue does not handle throw ArgumentException here,
                // though Photon also carries floats, doubles, shorts, Hashtables and typed arrays.
                RelayWire.WriteValue(w, customEventContent);
            });
        }

        public void Disconnect()
        {
            if (_tcp != null) _tcp.Close();
            IsConnected = false;
            CurrentRoom = null;
        }

        public void AddCallbackTarget(object target) { if (!_callbackTargets.Contains(target)) _callbackTargets.Add(target); }
        public void RemoveCallbackTarget(object target) { _callbackTargets.Remove(target); }

        internal void MoveCallbackTargets(LoadBalancingClient next)
        {
            next._callbackTargets.AddRange(_callbackTargets);
            _callbackTargets.Clear();
        }

        /// <summary>Applies, on the calling (main) thread, what the relay has sent since the last call.</summary>
        public void Service()
        {
            while (_incoming.TryDequeue(out Action action)) action();
        }

        private bool Send(byte message, Action<BinaryWriter> body)
        {
            if (!IsConnected) return false;
            // Built whole first, so a payload Photon cannot carry throws before anything is sent.
            MemoryStream buffer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(buffer);
            writer.Write(message);
            body(writer);
            try
            {
                lock (_sendLock)
                {
                    _writer.Write(buffer.ToArray());
                    _writer.Flush();
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private void Receive(BinaryReader reader)
        {
            try
            {
                while (true)
                {
                    byte message = reader.ReadByte();
                    if (message == RelayWire.Joined)
                    {
                        int actor = reader.ReadInt32();
                        string room = reader.ReadString();
                        _incoming.Enqueue(() => { LocalPlayer.ActorNumber = actor; LocalPlayer.NickName = NickName; CurrentRoom = new Room(room); });
                    }
                    else if (message == RelayWire.Roster)
                    {
                        int master = reader.ReadInt32();
                        int count = reader.ReadInt32();
                        var players = new List<KeyValuePair<int, string>>();
                        for (int i = 0; i < count; i++) players.Add(new KeyValuePair<int, string>(reader.ReadInt32(), reader.ReadString()));
                        _incoming.Enqueue(() => ApplyRoster(master, players));
                    }
                    else if (message == RelayWire.Event)
                    {
                        EventData data = new EventData { Code = reader.ReadByte(), Sender = reader.ReadInt32() };
                        data.CustomData = RelayWire.ReadValue(reader);
                        _incoming.Enqueue(() => DispatchEvent(data));
                    }
                    else if (message == RelayWire.Left)
                    {
                        _incoming.Enqueue(() => CurrentRoom = null);
                    }
                    else if (message == RelayWire.Error)
                    {
                        string error = reader.ReadString();
                        _incoming.Enqueue(() => Console.WriteLine("Photon: " + error));
                    }
                }
            }
            catch (Exception)
            {
                _incoming.Enqueue(() => { CurrentRoom = null; IsConnected = false; });
            }
        }

        private void ApplyRoster(int master, List<KeyValuePair<int, string>> players)
        {
            if (CurrentRoom == null) return;
            foreach (int gone in CurrentRoom.Players.Keys.Where(x => players.All(p => p.Key != x)).ToList())
                CurrentRoom.Players.Remove(gone);
            foreach (KeyValuePair<int, string> player in players)
            {
                if (!CurrentRoom.Players.ContainsKey(player.Key))
                    CurrentRoom.Players.Add(player.Key, player.Key == LocalPlayer.ActorNumber ? LocalPlayer : new Player(player.Key, player.Value));
            }
            CurrentRoom.MasterClientId = master;
        }

        private void DispatchEvent(EventData data)
        {
            if (CurrentRoom == null) return;
            foreach (IOnEventCallback target in _callbackTargets.OfType<IOnEventCallback>().ToList())
                target.OnEvent(data);
        }
    }
}

namespace Photon.Pun
{
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public Player Owner { get; set; }
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();

        /// <summary>Without it, CloseConnection is refused, as PUN does.</summary>
        public static bool EnableCloseConnection { get; set; }

        public static string NickName
        {
            get { return NetworkingClient.NickName; }
            set { NetworkingClient.NickName = value; }
        }

        public static bool IsConnected { get { return NetworkingClient.IsConnected; } }
        public static bool InRoom { get { return NetworkingClient.InRoom; } }
        public static Room CurrentRoom { get { return NetworkingClient.CurrentRoom; } }
        public static Player LocalPlayer { get { return NetworkingClient.LocalPlayer; } }

        public static Player MasterClient
        {
            get
            {
                Room room = CurrentRoom;
                return room != null && room.Players.TryGetValue(room.MasterClientId, out Player master) ? master : null;
            }
        }

        public static bool IsMasterClient { get { return MasterClient != null && MasterClient == LocalPlayer; } }

        public static Player[] PlayerList
        {
            get { return CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(x => x.ActorNumber).ToArray(); }
        }

        /// <summary>Connects to the relay at this address and port; a fresh client each time.</summary>
        public static bool ConnectToMaster(string masterServerAddress, int port, string appID)
        {
            // appID is ignored, where PUN sends it to the server to choose the application.
            LoadBalancingClient previous = NetworkingClient;
            NetworkingClient = new LoadBalancingClient { NickName = previous.NickName };
            previous.MoveCallbackTargets(NetworkingClient);
            return NetworkingClient.Connect(masterServerAddress, port);
        }

        public static bool CreateRoom(string roomName) { return NetworkingClient.OpCreateRoom(roomName); }
        public static bool JoinRoom(string roomName) { return NetworkingClient.OpJoinRoom(roomName); }
        public static bool LeaveRoom() { return NetworkingClient.OpLeaveRoom(); }
        public static void Disconnect() { NetworkingClient.Disconnect(); }
        public static void AddCallbackTarget(object target) { NetworkingClient.AddCallbackTarget(target); }
        public static void RemoveCallbackTarget(object target) { NetworkingClient.RemoveCallbackTarget(target); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        /// <summary>The master drops a player from the room; refused unless EnableCloseConnection is on.</summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!EnableCloseConnection)
            {
                Console.WriteLine("PUN: CloseConnection is refused while EnableCloseConnection is off.");
                return false;
            }
            return kickPlayer != null && IsMasterClient && NetworkingClient.CloseConnection(kickPlayer.ActorNumber);
        }
    }
}
