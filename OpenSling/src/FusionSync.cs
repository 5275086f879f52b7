using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using UnityEngine;

namespace OpenSling
{
    internal static class FusionSync
    {
        /// <summary>
        /// Lock shared by Post and Drain, guarding Inbox from concurrent access.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Deferred work from network handlers and the player-joined hook, run in FIFO order when
        /// Drain is called.
        /// </summary>
        private static readonly Queue<System.Action> Inbox = new Queue<System.Action>();

        /// <summary>
        /// The player-joined callback does not call Net.PlayerJoined directly; it queues it so it
        /// runs at the next Drain like the incoming messages.
        /// </summary>
        internal static void Init()
        {
            ModuleMessageManager.RegisterHandler<SlingConfigMessage>();
            ModuleMessageManager.RegisterHandler<SlingRopeMessage>();
            MultiplayerHooking.OnPlayerJoined += _ => Post(Net.PlayerJoined);
        }

        internal static bool InServer
        {
            get
            {
                // Any exception from the network layer counts as no server, so callers simply skip
                // syncing.
                try { return NetworkInfo.HasServer; } catch { return false; }
            }
        }

        /// <summary>
        /// Returns false and leaves id 0 and owner true when there is no server or the gun has no
        /// network entity, so callers can treat the gun as locally owned. Owner is true when nobody
        /// owns the entity or the local player does.
        /// </summary>
        internal static bool TryEntity(Il2CppSLZ.Marrow.Gun gun, out ushort id, out bool owner)
        {
            id = 0; owner = true;
            if (!InServer || gun == null) return false;
            if (!GunExtender.Cache.TryGet(gun, out NetworkEntity e) || e == null) return false;
            id = e.ID;
            owner = !e.HasOwner || e.IsOwner;
            return true;
        }

        internal static void SendConfig(ushort id, GunConfig c)
        {
            // With no other players in the lobby nothing is sent.
            if (!PlayerIDManager.HasOtherPlayers) return;
            // Style is sent shifted up by one because the receiver subtracts one. For example, a
            // Style of -1 travels as byte 0 and decodes back to -1. Config goes reliably to the
            // other clients only.
            MessageRelay.RelayModule<SlingConfigMessage, SlingConfigData>(new SlingConfigData
            {
                Entity = id,
                Mode = (byte)c.Mode,
                Style = (byte)(c.Style + 1),
                FrontForward = c.FrontForward, FrontUp = c.FrontUp,
                BackForward = c.BackForward, BackUp = c.BackUp,
                Length = c.Length, Width = c.Width,
                RollFront = c.RollFront, RollBack = c.RollBack,
                Swivels = c.Swivels, HideFront = c.HideFront, HideBack = c.HideBack, Attach = (byte)c.Attach,
            }, new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable));
        }

        /// <summary>
        /// Each rope snapshot goes out on the unreliable channel, so a lost packet is not resent.
        /// The receiving side sees whatever the next snapshot carries.
        /// </summary>
        internal static void SendRope(ushort id, Vector3[] local)
        {
            if (!PlayerIDManager.HasOtherPlayers) return;
            // The wire format always carries exactly 16 points. Serialize replaces an array of any
            // other length with 16 zero vectors before writing.
            MessageRelay.RelayModule<SlingRopeMessage, SlingRopeData>(new SlingRopeData { Entity = id, Points = local },
                new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Unreliable));
        }

        internal static void Post(System.Action a)
        {
            // Once 512 actions are waiting, new ones are dropped without notice, which bounds
            // memory if Drain stops running.
            lock (Gate) { if (Inbox.Count < 512) Inbox.Enqueue(a); }
        }

        internal static void Drain()
        {
            while (true)
            {
                System.Action a;
                // The lock is held only while dequeuing. An action that calls Post therefore does
                // not deadlock, and its new item is run in this same loop.
                lock (Gate) a = Inbox.Count > 0 ? Inbox.Dequeue() : null;
                if (a == null) return;
                // A failing action is logged under the "net-inbox" key and the loop goes on with
                // the remaining actions.
                try { a(); } catch (System.Exception e) { Main.LogOnce("net-inbox", e); }
            }
        }
    }

    internal sealed class SlingConfigData : INetSerializable
    {
        public ushort Entity;
        public byte Mode, Style, Attach;
        public float FrontForward, FrontUp, BackForward, BackUp, Length, Width, RollFront, RollBack;
        public bool Swivels = true, HideFront, HideBack;

        /// <summary>
        /// 2 bytes for the entity ID, 1 each for Mode, Style and Attach, 4 each for the eight floats
        /// and 1 for each of the three bools, giving 40. Keep this in step with Serialize.
        /// </summary>
        public int? GetSize() => 2 + 3 + 4 * 8 + 3;

        /// <summary>
        /// The same method both writes and reads, so the field order here is the wire order and
        /// must stay the same on every peer. Attach comes last.
        /// </summary>
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Entity);
            s.SerializeValue(ref Mode);
            s.SerializeValue(ref Style);
            s.SerializeValue(ref FrontForward);
            s.SerializeValue(ref FrontUp);
            s.SerializeValue(ref BackForward);
            s.SerializeValue(ref BackUp);
            s.SerializeValue(ref Length);
            s.SerializeValue(ref Width);
            s.SerializeValue(ref RollFront);
            s.SerializeValue(ref RollBack);
            s.SerializeValue(ref Swivels);
            s.SerializeValue(ref HideFront);
            s.SerializeValue(ref HideBack);
            s.SerializeValue(ref Attach);
        }
    }

    internal sealed class SlingRopeData : INetSerializable
    {
        public ushort Entity;
        public Vector3[] Points = new Vector3[16];

        /// <summary>
        /// 2 bytes of entity ID plus 16 points of three 4-byte floats each, which gives 194 bytes.
        /// </summary>
        public int? GetSize() => 2 + 16 * 12;

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Entity);
            if (Points == null || Points.Length != 16) Points = new Vector3[16];
            for (int i = 0; i < 16; i++) s.SerializeValue(ref Points[i]);
        }
    }

    [Net.SkipHandleWhileLoading]
    internal sealed class SlingConfigMessage : ModuleMessageHandler
    {
        /// <summary>
        /// Builds the config from the received bytes right away, but applying it to the gun goes
        /// through FusionSync.Post.
        /// </summary>
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            SlingConfigData d = received.ReadData<SlingConfigData>();
            GunConfig c = new GunConfig
            {
                Mode = (SlingMode)d.Mode, Style = (SlingStyle)(d.Style - 1),
                FrontForward = d.FrontForward, FrontUp = d.FrontUp,
                BackForward = d.BackForward, BackUp = d.BackUp,
                Length = d.Length, Width = d.Width,
                RollFront = d.RollFront, RollBack = d.RollBack,
                Swivels = d.Swivels, HideFront = d.HideFront, HideBack = d.HideBack, Attach = (SlingAttach)d.Attach,
            };
            ushort id = d.Entity;
            FusionSync.Post(() => Net.OnConfig(id, c));
        }
    }

    [Net.SkipHandleWhileLoading]
    internal sealed class SlingRopeMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // The point array is handed to Net.OnRope as-is, with no copy, when the queued action
            // runs.
            SlingRopeData d = received.ReadData<SlingRopeData>();
            ushort id = d.Entity;
            Vector3[] pts = d.Points;
            FusionSync.Post(() => Net.OnRope(id, pts));
        }
    }
}
