/*
 * Tests how the Fusion add-on syncs sling setups and ropes. Networked puts the rifle in a server
 * with another player as network entity 7, owned either here or by them. SentOf counts relayed
 * messages by their handler type. The two Receive overloads pass a setup or a rope through the
 * relay, so the bytes reach the handler as if the other player had sent them. The tests cover when
 * setups and ropes are sent, how received ones are applied, the cap on a burst, and running
 * locally without the module or a server.
 */
using BoneLib.BoneMenu;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Utilities;
using OpenSlingExample;
using OpenSlingFusion;
using StandIn;
using UnityEngine;
using Xunit;

namespace OpenSling.Tests;

/// <summary>OpenSlingFusion over the LabFusion stand-in, whose relay hands each message's bytes back to its
/// handler as if another player had sent them.</summary>
public class NetworkTests
{
    /// <summary>
    /// Networked and both Receive helpers use this ID, so a received message lands on the rifle.
    /// </summary>
    private const ushort Id = 7;

    /// <summary>In a server with another player; the rifle a network entity owned here or by them.</summary>
    private static NetworkEntity Networked(bool owner)
    {
        // Both flags are set so a session is shared with someone else. Tests that want no server
        // clear HasServer afterwards.
        NetworkInfo.HasServer = PlayerIDManager.HasOtherPlayers = true;
        var entity = new NetworkEntity { ID = Id, HasOwner = true, IsOwner = owner };
        GunExtender.Cache.Add(Game.Rifle, entity);
        return entity;
    }

    private static int SentOf<T>() => MessageRelay.Sent.Count(m => m.Handler == typeof(T));

    /// <summary>
    /// Setups go on the reliable channel as SlingSettings. Ropes go on the unreliable channel.
    /// </summary>
    private static void Receive(GunConfig c) => MessageRelay.RelayModule<SlingConfigMessage, SlingConfigData>(
        new SlingConfigData { Entity = Id, Settings = SlingSettings.From(c) },
        new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable));

    private static void Receive(Vector3[] rope) => MessageRelay.RelayModule<SlingRopeMessage, SlingRopeData>(
        new SlingRopeData { Entity = Id, Points = rope }, new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Unreliable));

    [Fact]
    public void TheModuleRegistersItselfAndAGunsWholeSetupSurvivesTheBytes()
    {
        using var game = new Game(fusion: true);
        Assert.IsType<FusionLink>(SlingNet.Network);
        Assert.Contains("[OpenSlingFusion] Slings are synced in Fusion servers.", MelonLoader.MelonLogger.Lines);
        var setup = new GunConfig
        {
            Mode = SlingMode.Always, Style = SlingStyle.Brown, FrontForward = 0.1f, FrontUp = 0.02f, BackForward = -0.1f,
            BackUp = -0.02f, Length = 1.4f, Width = 0.05f, RollFront = 15f, RollBack = -15f, Swivels = true,
            HideFront = true, HideBack = true, Attach = SlingAttach.BackOnly
        };
        // The setup is stored before the entity exists, so the first send within 1.5 s carries all
        // of it.
        GunStore.Set(Scene.RifleCrate, setup);
        Networked(owner: true);
        Host.Run(1.5f);

        // Checks the size of the encoded setup. It also checks that decoding it gives the same
        // settings as were stored.
        Assert.Equal(38, MessageRelay.Sent.First(m => m.Handler == typeof(SlingConfigMessage)).Bytes.Length);
        Assert.Equal(SlingSettings.From(setup), SlingSettings.From(Net.RemoteConfig(Id)));
    }

    [Fact]
    public void TheOwnerSendsTheSetupOnTakingOwnershipOnAnEditEveryTenSecondsAndWhenAPlayerJoins()
    {
        using var game = new Game(fusion: true);
        var entity = Networked(owner: false);
        Game.AutoSlingOn();
        // Not the owner yet, so nothing has been sent. Becoming the owner sends once within 0.1 s.
        Assert.Equal(0, SentOf<SlingConfigMessage>());
        entity.IsOwner = true;
        Host.Run(0.1f);
        Assert.Equal(1, SentOf<SlingConfigMessage>());
        // An edit sends at once (the second message). Nine more seconds bring the periodic resend
        // (the third). A player joining sends a fourth on the next frame.
        EditMode.ApplyTo(Scene.RifleCrate, c => c.Length = 1.2f);
        Assert.Equal(2, SentOf<SlingConfigMessage>());
        Host.Run(9f);
        Assert.Equal(3, SentOf<SlingConfigMessage>());
        MultiplayerHooking.PlayerJoined(new PlayerID(2));
        Host.Frame();
        Assert.Equal(4, SentOf<SlingConfigMessage>());
    }

    [Fact]
    public void TheRopeGoesOutAtMostTenTimesASecondAndOnlyWhenItMoved()
    {
        using var game = new Game(fusion: true);
        Networked(owner: true);
        Game.AutoSlingOn();
        // The rifle is kinematic so it moves only by the steps below, and the strap keeps moving
        // every frame.
        Game.Rifle.GetComponent<Rigidbody>().isKinematic = true;
        int before = SentOf<SlingRopeMessage>();
        // The rope moves on each of these 60 frames, yet only 8 to 10 rope messages may go out.
        for (int f = 0; f < 60; f++)
        {
            Game.Rifle.transform.position += new Vector3(0.01f, 0f, 0f);
            Host.Frame();
        }
        Assert.InRange(SentOf<SlingRopeMessage>() - before, 8, 10);
        Assert.Equal(194, MessageRelay.Sent.Last().Bytes.Length);

        // After 3 s the rope has come to rest, and over the following second nothing more is sent.
        Host.Run(3f);
        before = SentOf<SlingRopeMessage>();
        Host.Run(1f);
        Assert.Equal(before, SentOf<SlingRopeMessage>());
    }

    [Fact]
    public void ASetupOrRopeReceivedForAGunSomeoneElseOwnsDrivesItsSling()
    {
        using var game = new Game(fusion: true);
        Networked(owner: false);
        Game.AutoSlingOn();
        var s = Game.SlingOf(Game.Rifle);
        Assert.False(s.IsOwner);

        Receive(new GunConfig { Length = 1.5f, Style = SlingStyle.Green });
        Host.Frame();
        Assert.Equal((1.5f, SlingStyle.Green), (s.Config.Length, s.Style));

        // N points, each 1 cm lower and 2 cm further back than the one before. Point 7, for
        // example, is (0, -0.17, 0.14), within reach of the gun.
        var rope = Enumerable.Range(0, Sling.N).Select(i => new Vector3(0f, -0.1f - 0.01f * i, 0.02f * i)).ToArray();
        Receive(rope);
        Host.Run(0.4f);
        Assert.Equal(rope, s.RemoteLocal);
        // After 0.4 s the simulated node 7 lies within 1 cm of the received point, once that point
        // is taken from the gun's local space into the world.
        Assert.True(Vector3.Distance(s.P[7], s.T.TransformPoint(rope[7])) < 0.01f);
        // A rope with a point out of reach is dropped whole.
        var far = (Vector3[])rope.Clone();
        far[3] = new Vector3(0f, 10f, 0f);
        Receive(far);
        Host.Frame();
        Assert.Equal(rope, s.RemoteLocal);

        // Kept while its owner wants it even with Auto Sling off here; gone when the owner says Never.
        Game.Menu.Get<BoolElement>("Auto Sling Guns").Set(false);
        Assert.NotNull(Game.SlingOf(Game.Rifle));
        Receive(new GunConfig { Mode = SlingMode.Never });
        Host.Frame();
        Assert.Null(Game.SlingOf(Game.Rifle));
    }

    [Fact]
    public void ABurstOfReceivedMessagesIsCutAt512()
    {
        using var game = new Game(fusion: true);
        Networked(owner: false);
        Game.AutoSlingOn();
        // This is a burst of 600 setups with lengths 1.001 to 1.600. Only the first 512 are
        // applied, so the last length applied is 1 + 512 × 0.001 = 1.512.
        for (int i = 1; i <= 600; i++) Receive(new GunConfig { Length = 1f + i * 0.001f });
        Host.Frame();
        Assert.Equal(1.512f, Game.SlingOf(Game.Rifle).Config.Length, 4);
    }

    [Fact]
    public void LeavingTheServerForgetsOtherPlayersSetups()
    {
        using var game = new Game(fusion: true);
        Networked(owner: false);
        Game.AutoSlingOn();
        Receive(new GunConfig { Length = 1.5f });
        Host.Frame();
        Assert.NotNull(Net.RemoteConfig(Id));
        // With HasServer false, one physics step drops the received setups and makes the rifle
        // owned here again.
        NetworkInfo.HasServer = false;
        Host.Frame(Time.fixedDeltaTime);
        Assert.Null(Net.RemoteConfig(Id));
        Assert.True(Game.SlingOf(Game.Rifle).IsOwner);
    }

    [Fact]
    public void WithoutTheModuleOrWithoutAServerTheModRunsLocally()
    {
        // Two games run in turn: the first without the Fusion assembly, the second with it but no
        // server. In both, the sling is owned here and not networked, even though the entity says
        // someone else owns it.
        using (new Game())
        {
            Assert.Null(SlingNet.Network);
            Networked(owner: false);
            Game.AutoSlingOn();
            var s = Game.SlingOf(Game.Rifle);
            Assert.True(s.IsOwner && !s.Networked);
        }
        using (new Game(fusion: true))
        {
            Networked(owner: false);
            NetworkInfo.HasServer = false;
            Game.AutoSlingOn();
            var s = Game.SlingOf(Game.Rifle);
            Assert.True(s.IsOwner && !s.Networked);
            Assert.Empty(MessageRelay.Sent);
        }
    }
}
