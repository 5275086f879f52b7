/*
 * Connects the sling code's ISlingNetwork interface to Fusion. FusionLink maps a gun to its
 * networked entity ID and relays sling settings and rope points to other clients. SlingConfigData
 * and SlingRopeData define the wire layout, and the two handlers decode incoming data and pass it
 * to SlingNet. Each Serialize method runs for both writing and reading, so its field order is the
 * wire format.
 */
using UnityEngine;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using Il2CppSLZ.Marrow;
using OpenSling;

namespace OpenSlingFusion;

internal sealed class FusionLink : ISlingNetwork
{
    public bool InServer => NetworkInfo.HasServer;

    public bool TryEntity(Gun gun, out ushort id, out bool owner)
    {
        // Outputs are set before any early return, so a false result leaves id 0 and owner true.
        id = 0;
        owner = true;
        if (!NetworkInfo.HasServer || gun == null) return false;
        if (!GunExtender.Cache.TryGet(gun, out NetworkEntity entity) || entity == null) return false;
        id = entity.ID;
        // The local side counts as owner when nobody owns the entity or when this client owns it.
        owner = !entity.HasOwner || entity.IsOwner;
        return true;
    }

    public void SendConfig(ushort id, SlingSettings s)
    {
        // Sends nothing when no other player is present; settings go on the reliable channel,
        // while rope points below go unreliable.
        if (!PlayerIDManager.HasOtherPlayers) return;
        MessageRelay.RelayModule<SlingConfigMessage, SlingConfigData>(
            new SlingConfigData() { Entity = id, Settings = s },
            new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable));
    }

    public void SendRope(ushort id, Vector3[] local)
    {
        if (!PlayerIDManager.HasOtherPlayers) return;
        MessageRelay.RelayModule<SlingRopeMessage, SlingRopeData>(
            new SlingRopeData() { Entity = id, Points = local },
            new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Unreliable));
    }
}

internal sealed class SlingConfigData : INetSerializable
{
    public ushort Entity;
    public SlingSettings Settings;

    public int? GetSize() => 38;

    public void Serialize(INetSerializer s)
    {
        // Style is shifted up by one so that -1 fits the byte as 0, and it is shifted back after
        // reading.
        byte mode = Settings.Mode, style = (byte)(Settings.Style + 1);
        s.SerializeValue(ref Entity);
        s.SerializeValue(ref mode);
        s.SerializeValue(ref style);
        s.SerializeValue(ref Settings.FrontForward);
        s.SerializeValue(ref Settings.FrontUp);
        s.SerializeValue(ref Settings.BackForward);
        s.SerializeValue(ref Settings.BackUp);
        s.SerializeValue(ref Settings.Length);
        s.SerializeValue(ref Settings.Width);
        s.SerializeValue(ref Settings.RollFront);
        s.SerializeValue(ref Settings.RollBack);
        s.SerializeValue(ref Settings.Swivels);
        // Bit 0 holds HideFront, bit 1 holds HideBack and bits 2-3 hold Attach; for example,
        // HideBack with Attach 2 gives 2 | 8 = 10.
        byte flags = (byte)((Settings.HideFront ? 1 : 0) | (Settings.HideBack ? 2 : 0) | (Settings.Attach & 3) << 2);
        s.SerializeValue(ref flags);
        // When reading, these lines rebuild the settings from the decoded bytes; when writing,
        // they reapply the same values, so an Attach above 3 keeps only its low two bits.
        Settings.HideFront = (flags & 1) != 0;
        Settings.HideBack = (flags & 2) != 0;
        Settings.Attach = (byte)((flags >> 2) & 3);
        Settings.Mode = mode;
        Settings.Style = (sbyte)(style - 1);
    }
}

internal sealed class SlingRopeData : INetSerializable
{
    public ushort Entity;
    public Vector3[] Points = new Vector3[SlingNet.RopePoints];

    /// <summary>
    /// Two bytes for the ushort ID and 12 for each Vector3 of three floats.
    /// </summary>
    public int? GetSize() => 2 + SlingNet.RopePoints * 12;  // 194

    public void Serialize(INetSerializer s)
    {
        s.SerializeValue(ref Entity);
        // A missing or wrong-sized array is replaced so both sides always carry exactly RopePoints.
        if (Points == null || Points.Length != SlingNet.RopePoints) Points = new Vector3[SlingNet.RopePoints];
        // Each point is written or read in place.
        for (int i = 0; i < SlingNet.RopePoints; i++) s.SerializeValue(ref Points[i]);
    }
}

[Net.SkipHandleWhileLoading]
internal sealed class SlingConfigMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        SlingConfigData d = received.ReadData<SlingConfigData>();
        SlingNet.ReceiveConfig(d.Entity, d.Settings);
    }
}

[Net.SkipHandleWhileLoading]
internal sealed class SlingRopeMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        SlingRopeData d = received.ReadData<SlingRopeData>();
        SlingNet.ReceiveRope(d.Entity, d.Points);
    }
}
