// Stand-in for the Unity engine's objects: GameObject, Component and Transform with a parent
// hierarchy, components found by type, activity, destruction, and the engine's clock. Plain: the host
// (stubs/Host) drives the clock and the frame loop.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

public enum PrimitiveType { Sphere, Cube }

public class Object : Il2CppObjectBase
{
    /// <summary>Every object the engine holds, in creation order.</summary>
    internal static readonly List<Object> Live = new();

    public Object() { Live.Add(this); }

    private string _name = "";
    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    // A destroyed object compares equal to null, as in the engine.
    private static bool Gone(Object o) => o is null || o.WasCollected;
    public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object other && this == other;
    public override int GetHashCode() => Pointer.GetHashCode();

    /// <summary>Destroyed at once (the engine waits for the end of the frame).</summary>
    public static void Destroy(Object o)
    {
        if (Gone(o)) return;
        // A Transform is marked dead and removed like any other component here, whereas Unity
        // refuses to destroy a Transform and logs an error.
        o.Kill();
        Live.RemoveAll(x => x.WasCollected);
        Collider.All.RemoveAll(c => c.WasCollected);
    }

    public static void DestroyImmediate(Object o) => Destroy(o);

    internal virtual void Kill() => WasCollected = true;

    public static void DontDestroyOnLoad(Object o)
    {
        var go = o as GameObject ?? (o as Component)?.gameObject;
        // Applies to the root of whatever object is passed, whereas Unity only honours
        // DontDestroyOnLoad on root game objects and warns otherwise.
        if (go != null) go.transform.root.gameObject.KeepOnLoad = true;
    }

    /// <summary>Live objects of the type; components and game objects only while active.</summary>
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        => new(Live.OfType<T>().Where(o => !o.WasCollected && Active(o)).ToArray());

    private static bool Active(Object o) => o switch
    {
        Component c => c.gameObject.activeInHierarchy,
        GameObject g => g.activeInHierarchy,
        _ => true
    };
}

public static class Resources
{
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
        => new(Object.Live.OfType<T>().Where(o => !o.WasCollected).ToArray());
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    internal bool KeepOnLoad;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }

    public Transform transform => (Transform)Components[0];
    /// <summary>
    /// Any int is stored, whereas Unity accepts only layers 0 to 31 and logs an error for others.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy
        => !WasCollected && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T();
        Attach(c);
        return c;
    }

    private void Attach(Component c)
    {
        c.gameObject = this;
        Components.Add(c);
    }

    public T GetComponent<T>() => transform.GetComponent<T>();
    public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
        => transform.GetComponentsInChildren<T>(includeInactive);

    /// <summary>A primitive with its renderer and collider (a unit cube or a sphere of radius 0.5).</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        // Each primitive gets its own new Mesh here, while Unity gives every primitive of a type
        // the same built-in mesh.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
        go.AddComponent<MeshRenderer>();
        if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
        return go;
    }

    internal override void Kill()
    {
        base.Kill();
        foreach (var c in Components) c.WasCollected = true;
        foreach (var child in transform.Children.ToArray()) child.gameObject.Kill();
        transform.parent?.Children.Remove(transform);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    internal override void Kill()
    {
        base.Kill();
        gameObject.Components.Remove(this);
    }

    public T GetComponent<T>()
    {
        foreach (var c in gameObject.Components)
            if (!c.WasCollected && c is T t) return t;
        return default;
    }

    public T GetComponentInParent<T>()
    {
        // Inactive parents are searched too, whereas Unity's GetComponentInParent without
        // includeInactive skips inactive game objects.
        for (var t = transform; t is not null; t = t.parent)
        {
            var c = t.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.Components)
                if (!c.WasCollected && c is T x) found.Add(x);
            foreach (var child in t.Children) Walk(child);
        }
        Walk(transform);
        return new(found.ToArray());
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new();
    public Transform parent { get; private set; }
    public Transform root => parent is null ? this : parent.root;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parent is null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent is null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    /// <summary>The scales along the way multiplied, as the engine approximates it.</summary>
    public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;

    public Vector3 TransformPoint(Vector3 p)
    {
        var l = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parent is null ? l : parent.TransformPoint(l);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var l = Quaternion.Inverse(localRotation) * ((parent is null ? p : parent.InverseTransformPoint(p)) - localPosition);
        return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
    }

    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        parent?.Children.Remove(this);
        parent = p;
        p?.Children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
        if (p != null) { var ps = p.lossyScale; localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z); }
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r)
    {
        position = p;
        rotation = r;
    }

    public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position, Vector3.up);
}

/// <summary>
/// Only a few bones are listed, so their numeric values differ from Unity's HumanBodyBones, which
/// has many more bones in another order.
/// </summary>
public enum HumanBodyBones { Hips, Chest, UpperChest, Neck, Head, LeftUpperArm, RightUpperArm }

public sealed class Animator : Behaviour
{
    private readonly Dictionary<HumanBodyBones, Transform> _bones = new();
    public Transform GetBoneTransform(HumanBodyBones bone) => _bones.TryGetValue(bone, out var t) ? t : null;

    /// <summary>Stand-in only: the host names the avatar's bones.</summary>
    public void SetBoneTransform(HumanBodyBones bone, Transform t) => _bones[bone] = t;
}

/// <summary>The engine's clock; the host advances it.</summary>
public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float fixedTime { get; internal set; }
    public static float fixedDeltaTime { get; internal set; } = 0.02f;
    public static float deltaTime { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Application
{
    public static bool runInBackground { get; set; }
    internal static bool QuitRequested;

    /// <summary>Ends the host's frame loop.</summary>
    public static void Quit() => QuitRequested = true;
}

/// <summary>A coroutine waiting this many seconds of game time.</summary>
public sealed class WaitForSeconds
{
    internal readonly float Seconds;
    public WaitForSeconds(float seconds) { Seconds = seconds; }
}
