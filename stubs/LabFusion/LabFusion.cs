// Stand-in for the LabFusion multiplayer mod: whether there is a server and other players are host
// settings, guns get network entities through the host, and the relay serializes each message into bytes
// (as many as GetSize says) and hands them to the handler registered for that message, as received from
// another player. No server is rebuilt: nothing leaves this process.
using System.Reflection;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using StandIn;
using UnityEngine;

namespace LabFusion.Player
{
    public readonly struct PlayerID
    {
        public readonly byte SmallID;
        public PlayerID(byte smallId) { SmallID = smallId; }
    }

    public static class PlayerIDManager
    {
        /// <summary>Host setting: someone else is in the server.</summary>
        public static bool HasOtherPlayers { get; set; }
    }
}

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        public ushort ID { get; set; }
        public bool HasOwner { get; set; }
        public bool IsOwner { get; set; }
    }
}

namespace LabFusion.Marrow.Extenders
{
    public sealed class EntityCache<TComponent> where TComponent : Component
    {
        private readonly Dictionary<nint, NetworkEntity> _entities = new();
        public bool TryGet(TComponent component, out NetworkEntity entity) => _entities.TryGetValue(component.Pointer, out entity);

        /// <summary>Stand-in only: the host networks this component.</summary>
        public void Add(TComponent component, NetworkEntity entity) => _entities[component.Pointer] = entity;
        internal void Clear() => _entities.Clear();
    }

    public static class GunExtender
    {
        public static readonly EntityCache<Il2CppSLZ.Marrow.Gun> Cache = new();
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public static event Action<PlayerID> OnPlayerJoined;
        internal static void Reset() => OnPlayerJoined = null;

        /// <summary>Stand-in only: another player joins.</summary>
        public static void PlayerJoined(PlayerID id) => OnPlayerJoined?.Invoke(id);
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref float value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref Vector3 value);
    }

    /// <summary>Writes or reads the values in order, little-endian.</summary>
    internal sealed class NetStream : INetSerializer
    {
        private readonly MemoryStream _data;
        private readonly BinaryWriter _writer;
        private readonly BinaryReader _reader;

        public NetStream() { _data = new MemoryStream(); _writer = new BinaryWriter(_data); }
        public NetStream(byte[] bytes) { _data = new MemoryStream(bytes); _reader = new BinaryReader(_data); }

        private bool IsReader => _reader != null;
        public byte[] ToArray() => _data.ToArray();

        public void SerializeValue(ref byte value) { if (IsReader) value = _reader.ReadByte(); else _writer.Write(value); }
        public void SerializeValue(ref ushort value) { if (IsReader) value = _reader.ReadUInt16(); else _writer.Write(value); }
        public void SerializeValue(ref float value) { if (IsReader) value = _reader.ReadSingle(); else _writer.Write(value); }
        public void SerializeValue(ref bool value) { if (IsReader) value = _reader.ReadBoolean(); else _writer.Write(value); }

        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x);
            SerializeValue(ref value.y);
            SerializeValue(ref value.z);
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);
        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T)] = new T();
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>Host setting: connected to a server.</summary>
        public static bool HasServer { get; set; }
    }

    public static class Net
    {
        /// <summary>The relay holds the message back while a level loads.</summary>
        [AttributeUsage(AttributeTargets.Class)]
        public sealed class SkipHandleWhileLoadingAttribute : Attribute { }
    }

    public enum RelayType { ToOtherClients }
    public enum NetworkChannel { Reliable, Unreliable }

    public readonly struct MessageRoute
    {
        public readonly RelayType Type;
        public readonly NetworkChannel Channel;
        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Channel = channel; }
    }

    public sealed class ReceivedMessage
    {
        public PlayerID Sender { get; }
        internal byte[] Bytes { get; }
        internal ReceivedMessage(PlayerID sender, byte[] bytes) { Sender = sender; Bytes = bytes; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetStream(Bytes));
            return data;
        }
    }

    public static class MessageRelay
    {
        /// <summary>Stand-in only: each message relayed, as the handler it went to and its bytes.</summary>
        public static readonly List<(Type Handler, MessageRoute Route, byte[] Bytes)> Sent = new();

        /// <summary>The player that messages are delivered as coming from.</summary>
        private static readonly PlayerID OtherPlayer = new(1);

        internal static void Reset() => Sent.Clear();

        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            var writer = new NetStream();
            data.Serialize(writer);
            var bytes = writer.ToArray();
            if (data.GetSize() is int size && size != bytes.Length)
                throw new InvalidOperationException($"{typeof(TData).Name} wrote {bytes.Length} bytes but GetSize says {size}.");
            Sent.Add((typeof(TMessage), route, bytes));
            if (!ModuleMessageManager.Handlers.TryGetValue(typeof(TMessage), out var handler)) return;
            if (Host.Loading && typeof(TMessage).GetCustomAttribute<Net.SkipHandleWhileLoadingAttribute>() != null) return;
            // Unlike LabFusion, which sends the bytes to the other clients and does not run the
            // sender's own handler, this stub runs the local handler at once with player 1 as the
            // sender.
            handler.Handle(new ReceivedMessage(OtherPlayer, bytes));
        }
    }
}
