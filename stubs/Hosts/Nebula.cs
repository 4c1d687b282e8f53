// Stand-in for NebulaAPI, the API of the multiplayer mod: the mod itself cannot run here. Two runner
// processes on this machine are linked over TCP on 127.0.0.1 (NebulaLink): the runner that says
// `host` is the multiplayer host (player id 1), the one that says `join` its client (id 2).
// Packets carry their public read-write properties, as the mod's serializer does; a reader thread
// only queues them, and Poll hands each to its registered processor on the runner's main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using NebulaAPI.GameState;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace NebulaAPI
{
    public static class NebulaModAPI
    {
        private static readonly Dictionary<string, object> Processors = new Dictionary<string, object>();
        private static readonly Dictionary<string, Type> PacketTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Always true in this stub, while the mod's API reports whether the Nebula plug-in is
        /// actually loaded.
        /// </summary>
        public static bool NebulaIsInstalled { get { return true; } }
        public static bool IsMultiplayerActive { get { return MultiplayerSession != null; } }
        public static IMultiplayerSession MultiplayerSession { get; internal set; }

        public static event Action<IPlayerData> OnPlayerJoinedGame;
        public static event Action<IPlayerData> OnPlayerLeftGame;
        public static event Action OnMultiplayerGameStarted;

        /// <summary>Registers every [RegisterPacketProcessor] class deriving from BasePacketProcessor&lt;T&gt;.</summary>
        public static void RegisterPackets(Assembly assembly)
        {
            foreach (Type t in assembly.GetTypes())
            {
                if (t.IsAbstract || t.GetCustomAttribute<RegisterPacketProcessorAttribute>() == null) continue;
                for (Type b = t.BaseType; b != null; b = b.BaseType)
                    if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(BasePacketProcessor<>))
                    {
                        Type packet = b.GetGenericArguments()[0];
                        Processors[packet.FullName] = Activator.CreateInstance(t);
                        PacketTypes[packet.FullName] = packet;
                    }
            }
        }

        internal static void RaiseJoined(IPlayerData d) { var a = OnPlayerJoinedGame; if (a != null) a(d); }
        internal static void RaiseLeft(IPlayerData d) { var a = OnPlayerLeftGame; if (a != null) a(d); }
        internal static void RaiseStarted() { var a = OnMultiplayerGameStarted; if (a != null) a(); }

        /// <summary>Hands a packet to the processor registered for its type, as the mod's network does.</summary>
        internal static void Process(object packet, INebulaConnection conn)
        {
            object proc;
            if (!Processors.TryGetValue(packet.GetType().FullName, out proc)) return;
            proc.GetType().GetMethod("ProcessPacket").Invoke(proc, new object[] { packet, conn });
        }

        internal static Type PacketType(string fullName)
        {
            Type t;
            return PacketTypes.TryGetValue(fullName, out t) ? t : null;
        }
    }

    /// <summary>The loopback link between two runners, playing the mod's session and network.</summary>
    public sealed class NebulaLink : IMultiplayerSession, ILocalPlayer, INetworkProvider, INebulaConnection
    {
        private static NebulaLink _current;
        private readonly TcpClient _tcp;
        private readonly BinaryWriter _writer;
        private readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
        private readonly PlayerData _local;
        private readonly PlayerData _remote;

        public ILocalPlayer LocalPlayer { get { return this; } }
        public INetworkProvider Network { get { return this; } }
        public ushort Id { get { return _local.PlayerId; } }
        public bool IsHost { get { return _local.PlayerId == 1; } }
        public IPlayerData Data { get { return _local; } }

        public static bool Linked { get { return _current != null; } }

        private NebulaLink(TcpClient tcp, ushort localId, string name)
        {
            _tcp = tcp;
            tcp.NoDelay = true;
            NetworkStream stream = tcp.GetStream();
            _writer = new BinaryWriter(stream);
            _local = new PlayerData(localId, name, -1);
            WriteFrame(Encoding.UTF8.GetBytes(localId + "|" + _local.LocalPlanetId + "|" + name));
            var reader = new BinaryReader(stream);
            string[] hello = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())).Split(new[] { '|' }, 3);
            _remote = new PlayerData(ushort.Parse(hello[0]), hello[2], int.Parse(hello[1]));
            var thread = new Thread(() => ReadLoop(reader)) { IsBackground = true };
            thread.Start();
        }

        /// <summary>Listens on 127.0.0.1:port and waits for the client, then starts the game as host.</summary>
        public static void Host(int port, string name)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            TcpClient tcp;
            try { tcp = listener.AcceptTcpClient(); }
            finally { listener.Stop(); }
            Start(new NebulaLink(tcp, 1, name));
            NebulaModAPI.RaiseJoined(_current._remote);
            NebulaModAPI.RaiseStarted();
        }

        /// <summary>Connects to a host on 127.0.0.1:port, retrying for a while until it listens.</summary>
        public static void Join(int port, string name)
        {
            TcpClient tcp = null;
            for (int tries = 0; tcp == null; tries++)
            {
                try { tcp = new TcpClient(); tcp.Connect(IPAddress.Loopback, port); }
                catch (SocketException)
                {
                    tcp.Dispose(); tcp = null;
                    if (tries >= 300) throw;
                    Thread.Sleep(100);
                }
            }
            Start(new NebulaLink(tcp, 2, name));
            NebulaModAPI.RaiseStarted();
        }

        private static void Start(NebulaLink link)
        {
            Close();
            _current = link;
            NebulaModAPI.MultiplayerSession = link;
        }

        public static void Close()
        {
            if (_current == null) return;
            try { _current._tcp.Close(); } catch (Exception) { }
            _current = null;
            NebulaModAPI.MultiplayerSession = null;
        }

        /// <summary>Runs on the main thread: hands every queued packet to its processor.</summary>
        public static void Poll()
        {
            NebulaLink link = _current;
            byte[] frame;
            while (link != null && link._inbox.TryDequeue(out frame))
            {
                if (frame.Length == 0) { NebulaModAPI.RaiseLeft(link._remote); continue; }
                object packet = Read(frame);
                if (packet != null) NebulaModAPI.Process(packet, link);
            }
        }

        /// <summary>
        /// Sends to the single linked peer only, and this stub's encoding handles just int, ushort,
        /// bool and string properties, throwing NotSupportedException for any other type, such as
        /// float or arrays, which the mod's serializer can carry.
        /// </summary>
        public void SendPacket<T>(T packet) where T : class, new()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(typeof(T).FullName);
            foreach (PropertyInfo p in Properties(typeof(T))) WriteValue(w, p.PropertyType, p.GetValue(packet));
            WriteFrame(ms.ToArray());
        }

        private void WriteFrame(byte[] data)
        {
            lock (_writer) { _writer.Write(data.Length); _writer.Write(data); _writer.Flush(); }
        }

        private void ReadLoop(BinaryReader reader)
        {
            try { while (true) _inbox.Enqueue(reader.ReadBytes(reader.ReadInt32())); }
            catch (Exception) { _inbox.Enqueue(new byte[0]); }
        }

        private static object Read(byte[] frame)
        {
            var r = new BinaryReader(new MemoryStream(frame));
            Type t = NebulaModAPI.PacketType(r.ReadString());
            if (t == null) return null;
            object packet = Activator.CreateInstance(t);
            foreach (PropertyInfo p in Properties(t)) p.SetValue(packet, ReadValue(r, p.PropertyType));
            return packet;
        }

        /// <summary>The public properties with both get and set, in name order; fields are not sent.</summary>
        private static IEnumerable<PropertyInfo> Properties(Type t)
        {
            return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.Name, StringComparer.Ordinal);
        }

        private static void WriteValue(BinaryWriter w, Type t, object v)
        {
            if (t == typeof(int)) w.Write((int)v);
            else if (t == typeof(ushort)) w.Write((ushort)v);
            else if (t == typeof(bool)) w.Write((bool)v);
            else if (t == typeof(string)) { w.Write(v != null); if (v != null) w.Write((string)v); }
            else throw new NotSupportedException("packet property of type " + t);
        }

        private static object ReadValue(BinaryReader r, Type t)
        {
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(ushort)) return r.ReadUInt16();
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            throw new NotSupportedException("packet property of type " + t);
        }

        private sealed class PlayerData : IPlayerData
        {
            private readonly int _planet;
            public ushort PlayerId { get; private set; }
            public string Username { get; private set; }
            /// <summary>The local player's is the planet landed on now; a remote one's, that at linking.</summary>
            public int LocalPlanetId
            {
                get { return _planet >= 0 ? _planet : (GameMain.localPlanet != null ? GameMain.localPlanet.id : 0); }
            }
            public PlayerData(ushort id, string name, int planet) { PlayerId = id; Username = name; _planet = planet; }
        }
    }
}

namespace NebulaAPI.GameState
{
    public interface IPlayerData
    {
        ushort PlayerId { get; }
        string Username { get; }
        int LocalPlanetId { get; }
    }

    public interface ILocalPlayer
    {
        ushort Id { get; }
        bool IsHost { get; }
        IPlayerData Data { get; }
    }

    public interface IMultiplayerSession
    {
        ILocalPlayer LocalPlayer { get; }
        INetworkProvider Network { get; }
    }
}

namespace NebulaAPI.Networking
{
    public interface INebulaConnection { }

    public interface INetworkProvider
    {
        void SendPacket<T>(T packet) where T : class, new();
    }
}

namespace NebulaAPI.Packets
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterPacketProcessorAttribute : Attribute { }

    public abstract class BasePacketProcessor<T>
    {
        public abstract void ProcessPacket(T packet, INebulaConnection conn);
    }
}
