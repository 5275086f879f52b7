/*
 * Entry point of the MelonLoader mod. Initialization creates the preferences, loads the stored gun
 * setups, builds the menu, and clears the slings on every level load and unload. The per-frame,
 * fixed-step and late-update callbacks pass control to the sling manager, the deferred gun-store
 * save, network handling and the self test. On quit, any pending gun-store changes are saved at
 * once.
 */
using BoneLib;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(OpenSling.Main), "OpenSling", "1.0.0", "OpenSling")]

namespace OpenSling;

public sealed class Main : MelonMod
{
    internal static MelonLogger.Instance Log;

    private static readonly HashSet<string> Logged = new();

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        // Preferences are created before the menu is built, because the menu reads their values.
        Settings.Create();
        GunStore.Load();
        Settings.BuildMenu();
        SelfTest.OnInit();
        Hooking.OnLevelLoaded += _ => SlingManager.Clear();
        Hooking.OnLevelUnloaded += SlingManager.Clear;
        // With its flag file present, the self test starts from the level load.
        Hooking.OnLevelLoaded += _ => SelfTest.OnLevelLoaded();
        Log.Msg("Loaded. BoneMenu > OpenSling.");
    }

    public override void OnUpdate()
    {
        SlingManager.Update();
        GunStore.SaveIfDirty();
        Net.Tick();
        SelfTest.DriveInput();
    }

    public override void OnFixedUpdate()
    {
        SlingManager.FixedUpdate();
        SelfTest.FixedTick();
    }
    public override void OnLateUpdate() => SlingManager.LateUpdate();

    public override void OnApplicationQuit() => GunStore.SaveNow();

    internal static void LogOnce(string key, Exception e)
    {
        // HashSet.Add returns false for a key already added, so only the first exception for each
        // key is logged.
        if (!Logged.Add(key)) return;
        Log.Error($"[{key}] {e}");
    }
}
