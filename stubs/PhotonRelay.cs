// Stand-in for Photon's cloud (the room server, not rebuilt): a small room relay on loopback. It
// numbers actors from 1, makes the first player master and, when the master leaves, the lowest
// remaining actor; tells every player the player list and the master whenever they change; routes
// each raised event to its target actors or receiver group with the raiser as Sender; and drops a
// player when the master closes its connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Photon.Realtime
{
    public sealed class PhotonRelay
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<string, RelayRoom> _rooms = new Dictionary<string, RelayRoom>();
        private readonly object _lock = new object();

        public PhotonRelay(string address, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(address), port);
        }

        /// <summary>The port listened on; with port 0 the system picks it.</summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Photon relay" }.Start();
        }

        public void Stop() { _listener.Stop(); }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    RelayPeer peer = new RelayPeer { Tcp = tcp, Writer = new BinaryWriter(tcp.GetStream()) };
                    new Thread(() => Serve(peer)) { IsBackground = true, Name = "Photon relay peer" }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }

        private void Serve(RelayPeer peer)
        {
            BinaryReader reader = new BinaryReader(peer.Tcp.GetStream());
            try
            {
                while (true)
                {
                    byte message = reader.ReadByte();
                    if (message == RelayWire.Join)
                    {
                        string name = reader.ReadString();
                        bool create = reader.ReadBoolean();
                        peer.NickName = reader.ReadString();
                        Join(peer, name, create);
                    }
                    else if (message == RelayWire.Raise)
                    {
                        byte code = reader.ReadByte();
                        bool targeted = reader.ReadBoolean();
                        ReceiverGroup receivers = (ReceiverGroup)reader.ReadByte();
                        int[] targets = new int[reader.ReadInt32()];
                        for (int i = 0; i < targets.Length; i++) targets[i] = reader.ReadInt32();
                        object payload = RelayWire.ReadValue(reader);
                        Route(peer, code, targeted ? targets : null, receivers, payload);
                    }
                    else if (message == RelayWire.Close)
                    {
                        Drop(peer, reader.ReadInt32());
                    }
                    else if (message == RelayWire.Leave)
                    {
                        lock (_lock) Remove(peer);
                        peer.Send(RelayWire.Left, w => { });
                    }
                }
            }
            catch (Exception)
            {
                lock (_lock) Remove(peer);
                peer.Tcp.Close();
            }
        }

        private void Join(RelayPeer peer, string name, bool create)
        {
            lock (_lock)
            {
                RelayRoom room;
                bool exists = _rooms.TryGetValue(name, out room);
                if (peer.Room != null || create == exists)
                {
                    peer.Send(RelayWire.Error, w => w.Write(peer.Room != null ? "already in a room" : exists ? "room exists: " + name : "no such room: " + name));
                    return;
                }
                if (!exists) _rooms.Add(name, room = new RelayRoom { Name = name });
                peer.Actor = ++room.LastActor;
                peer.Room = room;
                room.Peers.Add(peer);
                if (room.Master == 0) room.Master = peer.Actor;
                peer.Send(RelayWire.Joined, w => { w.Write(peer.Actor); w.Write(name); });
                SendRoster(room);
            }
        }

        private void Route(RelayPeer sender, byte code, int[] targets, ReceiverGroup receivers, object payload)
        {
            lock (_lock)
            {
                RelayRoom room = sender.Room;
                if (room == null) return;
                foreach (RelayPeer peer in room.Peers)
                {
                    bool receives = targets != null ? targets.Contains(peer.Actor)
                        : receivers == ReceiverGroup.All ? true
                        : receivers == ReceiverGroup.MasterClient ? peer.Actor == room.Master
                        : peer != sender;
                    if (receives)
                        peer.Send(RelayWire.Event, w => { w.Write(code); w.Write(sender.Actor); RelayWire.WriteValue(w, payload); });
                }
            }
        }

        /// <summary>Only the master may drop a player; the dropped player's connection is closed.</summary>
        private void Drop(RelayPeer sender, int actor)
        {
            lock (_lock)
            {
                RelayRoom room = sender.Room;
                // In PUN, CloseConnection sends the kicked client an event asking it to disconnect
                // itself. Here the relay removes the player at once and shuts down its socket's
                // sending side, which ends the kicked client's reader.
                RelayPeer target = room == null || room.Master != sender.Actor ? null : room.Peers.FirstOrDefault(x => x.Actor == actor);
                if (target == null) return;
                Remove(target);
                target.Tcp.Client.Shutdown(SocketShutdown.Send);
            }
        }

        private void Remove(RelayPeer peer)
        {
            RelayRoom room = peer.Room;
            if (room == null) return;
            peer.Room = null;
            room.Peers.Remove(peer);
            if (room.Peers.Count == 0)
            {
                _rooms.Remove(room.Name);
                return;
            }
            if (room.Master == peer.Actor) room.Master = room.Peers.Min(x => x.Actor);
            SendRoster(room);
        }

        private static void SendRoster(RelayRoom room)
        {
            foreach (RelayPeer peer in room.Peers)
            {
                peer.Send(RelayWire.Roster, w =>
                {
                    w.Write(room.Master);
                    w.Write(room.Peers.Count);
                    foreach (RelayPeer player in room.Peers)
                    {
                        w.Write(player.Actor);
                        w.Write(player.NickName);
                    }
                });
            }
        }

        private sealed class RelayRoom
        {
            internal string Name;
            internal int LastActor;
            internal int Master;
            internal readonly List<RelayPeer> Peers = new List<RelayPeer>();
        }

        private sealed class RelayPeer
        {
            internal TcpClient Tcp;
            internal BinaryWriter Writer;
            internal string NickName = string.Empty;
            internal int Actor;
            internal RelayRoom Room;

            internal void Send(byte message, Action<BinaryWriter> body)
            {
                try
                {
                    lock (Writer)
                    {
                        Writer.Write(message);
                        body(Writer);
                        Writer.Flush();
                    }
                }
                catch (Exception)
                {
                    // The peer is gone; its own reader removes it.
                }
            }
        }
    }

    /// <summary>
    /// The relay's messages, and the payload values Photon carries: null, int, long, string, byte,
    /// bool and object arrays of them.
    /// </summary>
    internal static class RelayWire
    {
        internal const byte Join = 1, Raise = 2, Close = 3, Leave = 4;
        internal const byte Joined = 11, Roster = 12, Event = 13, Left = 14, Error = 15;

        internal static void WriteValue(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.Write((byte)0); break;
                case int number: writer.Write((byte)1); writer.Write(number); break;
                case long number: writer.Write((byte)2); writer.Write(number); break;
                case string text: writer.Write((byte)3); writer.Write(text); break;
                case byte number: writer.Write((byte)4); writer.Write(number); break;
                case bool flag: writer.Write((byte)5); writer.Write(flag); break;
                case object[] array:
                    writer.Write((byte)6);
                    writer.Write(array.Length);
                    foreach (object item in array) WriteValue(writer, item);
                    break;
                default: throw new ArgumentException("Photon cannot serialize " + value.GetType().Name);
            }
        }

        internal static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0: return null;
                case 1: return reader.ReadInt32();
                case 2: return reader.ReadInt64();
                case 3: return reader.ReadString();
                case 4: return reader.ReadByte();
                case 5: return reader.ReadBoolean();
                case 6:
                    object[] array = new object[reader.ReadInt32()];
                    for (int i = 0; i < array.Length; i++) array[i] = ReadValue(reader);
                    return array;
                default: throw new InvalidDataException("unknown payload type " + type);
            }
        }
    }
}
