using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using OpenSlingExample;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenSling.Tests;

/// <summary>
/// A new game for one test: the host started on an empty UserData folder (with the files given), the mods'
/// static state as it was when they were first loaded, the example's content, the baseline level loaded.
/// </summary>
internal sealed class Game : IDisposable
{
    private static readonly List<(FieldInfo Field, object Value)> Initial = Snapshot();

    public readonly string UserData = Path.Combine(Path.GetTempPath(), "OpenSlingTests", Guid.NewGuid().ToString("N"));

    public Game(bool fusion = false, params (string Name, string Text)[] files)
    {
        Directory.CreateDirectory(UserData);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(UserData, name), text);
        Start(fusion);
    }

    /// <summary>The game starts again on the same UserData, as the next run would.</summary>
    public void Start(bool fusion = false, string level = Scene.Baseline)
    {
        Reset();
        Host.Start(UserData);
        Scene.Register();
        Host.LoadMods(fusion
            ? new[] { typeof(Main).Assembly, typeof(OpenSlingFusion.Main).Assembly }
            : new[] { typeof(Main).Assembly });
        Host.LoadLevel(level);
        Host.Run(1f);
    }

    public void Dispose()
    {
        try { Directory.Delete(UserData, true); } catch (IOException) { }
    }

    private static List<(FieldInfo, object)> Snapshot()
    {
        var list = new List<(FieldInfo, object)>();
        foreach (var type in typeof(Main).Assembly.GetTypes().Concat(typeof(OpenSlingFusion.Main).Assembly.GetTypes()))
        {
            if (type.IsGenericTypeDefinition) continue;
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsLiteral) list.Add((f, f.GetValue(null)));
        }
        return list;
    }

    /// <summary>Fields back to their first values, collections emptied.</summary>
    private static void Reset()
    {
        foreach (var (f, v) in Initial)
        {
            if (!f.IsInitOnly) f.SetValue(null, v);
            if (v is Array a && a.GetType().GetElementType()!.IsValueType) Array.Clear(a);
            else if (v is not Array && v is IEnumerable && v.GetType().GetMethod("Clear", Type.EmptyTypes) is { } clear)
                clear.Invoke(v, null);
        }
    }

    public string FileText(string name)
    {
        var path = Path.Combine(UserData, name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public static Page Menu => Page.Root.GetPage("OpenSling");
    public static Page EditPage => Menu.GetPage("Edit Held Gun");

    /// <summary>The baseline level's rifle and pistol.</summary>
    public static Gun Rifle => Guns.First(g => g.name == "Rifle");
    public static Gun Pistol => Guns.First(g => g.name == "Pistol");
    public static IEnumerable<Gun> Guns => UnityEngine.Object.FindObjectsOfType<Gun>();

    /// <summary>Auto Sling turned on in the menu and a second and a half for the scan to run.</summary>
    public static void AutoSlingOn()
    {
        Menu.Get<BoolElement>("Auto Sling Guns").Set(true);
        Host.Run(1.5f);
    }

    public static Sling SlingOf(Gun gun) => SlingManager.Find(gun);

    /// <summary>A gun built like the example's, at the spot, lying across.</summary>
    public static Gun Spawn(GameObject go, Vector3 at) => Scene.Place(go, at).GetComponent<Gun>();

    public static void Hold(Gun gun, Hand hand) => gun.triggerGrip.OnGrabConfirm(hand, true);

    /// <summary>A private field of an object of the mod.</summary>
    public static T Field<T>(object o, string name)
        => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);
}
