/*
 * Registers the two sling message handlers with Fusion when the mod loads, forwards each player
 * join to SlingNet, and installs FusionLink as the sling network.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using LabFusion.Utilities;
using Il2CppSLZ.Marrow;
using OpenSling;

[assembly: MelonInfo(typeof(OpenSlingFusion.Main), "OpenSlingFusion", "1.0.0", "OpenSling")]

namespace OpenSlingFusion;

public sealed class Main : MelonMod
{
    public override void OnInitializeMelon()
    {
        ModuleMessageManager.RegisterHandler<SlingConfigMessage>();
        ModuleMessageManager.RegisterHandler<SlingRopeMessage>();
        // The joining player's ID is discarded, because SlingNet.PlayerJoined takes no arguments.
        MultiplayerHooking.OnPlayerJoined += _ => SlingNet.PlayerJoined();
        SlingNet.Network = new FusionLink();
        LoggerInstance.Msg("Slings are synced in Fusion servers.");
    }
}
