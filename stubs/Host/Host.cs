// Stand-in for the game and the mod loader running the mods: the loader finds each mod by its assembly's
// MelonInfo attribute and starts it; each frame the engine advances its clock and calls the mods'
// fixed steps, updates, coroutines and late updates; levels load over a few frames with BoneLib's hooks;
// quitting calls the mods' OnApplicationQuit. The game content (levels, crates) is what the caller registers.
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn;

public static class Host
{
    /// <summary>How long a level takes to load, in seconds of game time.</summary>
    public const float LoadSeconds = 0.5f;

    private static readonly Dictionary<string, (string Title, Action Build)> Levels = new();
    private static readonly Dictionary<string, Func<GameObject>> Crates = new();
    private static readonly List<MelonMod> Loaded = new();
    private static string _pendingLevel, _loadingLevel;
    private static float _levelReadyAt;
    private static bool _quitDone;

    public static bool Loading { get; private set; }
    public static bool Quitting => Application.QuitRequested;

    /// <summary>A new game: an empty engine, the clock at zero, UserData in the folder given.</summary>
    public static void Start(string userData)
    {
        foreach (var o in Object.Live) o.WasCollected = true;
        Object.Live.Clear();
        Collider.All.Clear();
        Time.time = Time.unscaledTime = Time.fixedTime = Time.deltaTime = Time.realtimeSinceStartup = 0f;
        Time.frameCount = 0;
        Application.QuitRequested = false;
        Application.runInBackground = false;
        MelonEnvironment.UserDataDirectory = Path.GetFullPath(userData);
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        MelonPreferences.Reset();
        MelonCoroutines.Reset();
        lock (MelonLogger.Lines) MelonLogger.Lines.Clear();
        Hooking.Reset();
        Page.Reset();
        SceneStreamer.Session.Level = null;
        NetworkInfo.HasServer = PlayerIDManager.HasOtherPlayers = false;
        ModuleMessageManager.Handlers.Clear();
        GunExtender.Cache.Clear();
        MultiplayerHooking.Reset();
        MessageRelay.Reset();
        Levels.Clear();
        Crates.Clear();
        Loaded.Clear();
        _pendingLevel = _loadingLevel = null;
        Loading = _quitDone = false;
    }

    public static void RegisterLevel(string barcode, string title, Action build) => Levels[barcode] = (title, build);
    public static void RegisterCrate(string barcode, Func<GameObject> spawn) => Crates[barcode] = spawn;
    internal static GameObject Spawn(string barcode) => Crates.TryGetValue(barcode, out var f) ? f() : null;

    /// <summary>Starts loading the level on the next frame.</summary>
    public static void LoadLevel(string barcode)
    {
        if (!Levels.ContainsKey(barcode)) throw new ArgumentException("No level registered with barcode " + barcode);
        _pendingLevel = barcode;
    }

    /// <summary>Starts the mod named by each assembly's MelonInfo attribute.</summary>
    public static void LoadMods(params Assembly[] assemblies)
    {
        foreach (var a in assemblies)
        {
            var info = a.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) throw new ArgumentException(a.GetName().Name + " has no MelonInfo attribute.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Loaded.Add(mod);
            Call(mod, m => m.OnInitializeMelon());
        }
    }

    private static void Call(MelonMod mod, Action<MelonMod> call)
    {
        try { call(mod); }
        catch (Exception e) { mod.LoggerInstance.Error(e.ToString()); }
    }

    private static void Each(Action<MelonMod> call)
    {
        foreach (var m in Loaded) Call(m, call);
    }

    private static void Hook(Action fire)
    {
        try { fire(); }
        catch (Exception e) { new MelonLogger.Instance("BoneLib").Error(e.ToString()); }
    }

    private static void StepLevel()
    {
        if (_pendingLevel != null && !Loading)
        {
            Loading = true;
            _loadingLevel = _pendingLevel;
            _pendingLevel = null;
            if (SceneStreamer.Session.Level != null) Hook(Hooking.LevelUnloaded);
            SceneStreamer.Session.Level = null;
            foreach (var o in Object.Live.OfType<GameObject>().ToArray())
                if (!o.WasCollected && o.transform.parent == null && !o.KeepOnLoad) Object.Destroy(o);
            _levelReadyAt = Time.time + LoadSeconds;
        }
        else if (Loading && Time.time >= _levelReadyAt)
        {
            var (title, build) = Levels[_loadingLevel];
            build();
            SceneStreamer.Session.Level = new LevelCrate { Barcode = new Barcode(_loadingLevel) };
            Loading = false;
            Hook(() => Hooking.LevelLoaded(new LevelInfo { barcode = _loadingLevel, title = title }));
        }
    }

    /// <summary>One frame: the clock, the level loading, the physics steps that are due, the updates,
    /// the coroutines and the late updates.</summary>
    public static void Frame(float dt = 1f / 60f)
    {
        if (Application.QuitRequested) return;
        Time.deltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.realtimeSinceStartup += dt;
        Time.frameCount++;
        StepLevel();
        float frameTime = Time.time;
        while (Time.fixedTime + Time.fixedDeltaTime <= frameTime + 1e-5f)
        {
            // Inside a physics step the clock reads the step's time.
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time = Time.fixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
            foreach (var rb in Object.Live.OfType<Rigidbody>()) rb.ClearForces();
            Each(m => m.OnFixedUpdate());
        }
        Time.time = frameTime;
        Time.deltaTime = dt;
        Each(m => m.OnUpdate());
        MelonCoroutines.Tick();
        Each(m => m.OnLateUpdate());
        if (Application.QuitRequested) Quit();
    }

    /// <summary>Frames for this many seconds of game time, or until the game quits.</summary>
    public static void Run(float seconds, float dt = 1f / 60f)
    {
        float end = Time.time + seconds;
        while (Time.time < end - 1e-4f && !Application.QuitRequested) Frame(dt);
    }

    /// <summary>The game closes: each mod's OnApplicationQuit, once.</summary>
    public static void Quit()
    {
        Application.QuitRequested = true;
        if (_quitDone) return;
        _quitDone = true;
        Each(m => m.OnApplicationQuit());
    }
}
