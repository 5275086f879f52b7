// Stand-in for the Unity engine's physics: queries (ray and sphere casts, sphere overlaps, penetration)
// computed for real against BoxCollider and SphereCollider in world space, honouring layers, the layer
// mask and triggers. CapsuleCollider and MeshCollider are never hit. A Rigidbody keeps what is set and
// sums the forces applied to it in each physics step; it has no dynamics (no solver moves it).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force, Acceleration }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider { get; internal set; }
}

public static class LayerMask
{
    private static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
    public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(BuiltIn, name);
}

public class Collider : Component
{
    internal static readonly List<Collider> All = new();
    public Collider() { All.Add(this); }

    public bool isTrigger { get; set; }
    public bool enabled { get; set; } = true;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

    /// <summary>Signed distance from a point to the surface, with the nearest surface point; null where never hit.</summary>
    internal virtual float? Distance(Vector3 p, out Vector3 nearest, out Vector3 normal)
    {
        nearest = normal = default;
        return null;
    }

    /// <summary>Where along the ray a sphere of the radius could first touch; infinity when it can't.</summary>
    internal virtual float Entry(Vector3 origin, Vector3 dir, float radius) => 0f;

    public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        => Cast(ray.origin, ray.direction, 0f, maxDistance, out hit);

    /// <summary>Sweeps a sphere (radius 0: a ray) along the direction. A ray starting inside is no hit;
    /// a sphere starting in contact is a hit at distance 0.</summary>
    internal bool Cast(Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit)
    {
        hit = default;
        dir = dir.normalized;
        if (Distance(origin, out _, out _) is not { } d0) return false;
        if (d0 <= radius)
        {
            if (radius <= 0f) return false;
            hit = new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = this };
            return true;
        }
        // Sphere tracing from the first possible touch: the distance never overestimates, so each
        // step stays outside the surface.
        float t = Entry(origin, dir, radius);
        for (int i = 0; i < 200 && t <= max; i++)
        {
            var p = origin + dir * t;
            float d = Distance(p, out var nearest, out var normal)!.Value - radius;
            if (d < 1e-5f)
            {
                hit = new RaycastHit { point = radius > 0f ? nearest : p, normal = normal, distance = t, collider = this };
                return true;
            }
            t += d;
        }
        return false;
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    private void Geometry(out Vector3 c, out Quaternion rot, out Vector3 half)
    {
        var t = transform;
        Vector3 s = t.lossyScale;
        rot = t.rotation;
        c = t.TransformPoint(center);
        half = new Vector3(MathF.Abs(size.x * s.x), MathF.Abs(size.y * s.y), MathF.Abs(size.z * s.z)) * 0.5f;
    }

    internal override float? Distance(Vector3 p, out Vector3 nearest, out Vector3 normal)
    {
        Geometry(out var c, out var rot, out var half);
        Vector3 l = Quaternion.Inverse(rot) * (p - c), q = l;
        bool inside = true;
        int face = 0;
        float faceGap = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            if (l[i] > half[i]) { q[i] = half[i]; inside = false; }
            else if (l[i] < -half[i]) { q[i] = -half[i]; inside = false; }
            // The face the point is nearest to (or furthest past): the normal where no other fits.
            float gap = half[i] - MathF.Abs(l[i]);
            if (gap < faceGap) { faceGap = gap; face = i; }
        }
        var n = Vector3.zero;
        n[face] = l[face] >= 0f ? 1f : -1f;
        if (inside) q[face] = half[face] * n[face];
        nearest = c + rot * q;
        float d = (p - nearest).magnitude;
        normal = inside || d < 1e-6f ? rot * n : (p - nearest) / d;
        return inside ? -faceGap : d;
    }

    internal override float Entry(Vector3 origin, Vector3 dir, float radius)
    {
        // Slabs of the box grown by the radius, in the box's own axes.
        Geometry(out var c, out var rot, out var half);
        Quaternion inv = Quaternion.Inverse(rot);
        Vector3 o = inv * (origin - c), d = inv * dir;
        float t0 = 0f, t1 = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            float h = half[i] + radius;
            if (MathF.Abs(d[i]) < 1e-9f)
            {
                if (MathF.Abs(o[i]) > h) return float.PositiveInfinity;
                continue;
            }
            float a = (-h - o[i]) / d[i], b = (h - o[i]) / d[i];
            t0 = MathF.Max(t0, MathF.Min(a, b));
            t1 = MathF.Min(t1, MathF.Max(a, b));
            if (t0 > t1) return float.PositiveInfinity;
        }
        return t0;
    }
}

public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal float WorldRadius
    {
        get { var s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); }
    }

    internal override float? Distance(Vector3 p, out Vector3 nearest, out Vector3 normal)
    {
        Vector3 c = transform.TransformPoint(center), d = p - c;
        normal = d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
        nearest = c + normal * WorldRadius;
        return d.magnitude - WorldRadius;
    }

    internal override float Entry(Vector3 origin, Vector3 dir, float radius)
    {
        Vector3 m = origin - transform.TransformPoint(center);
        float r = WorldRadius + radius, b = Vector3.Dot(m, dir), disc = b * b - (m.sqrMagnitude - r * r);
        return disc < 0f ? float.PositiveInfinity : MathF.Max(0f, -b - MathF.Sqrt(disc));
    }
}

/// <summary>Never hit by the stand-in's queries.</summary>
public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
}

/// <summary>Never hit by the stand-in's queries.</summary>
public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
}

public sealed class Rigidbody : Component
{
    public float mass { get; set; } = 1f;
    public bool isKinematic { get; set; }
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public Vector3 inertiaTensor { get; set; }
    public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 worldCenterOfMass => transform.position;

    /// <summary>Stand-in only: the force applied in the current physics step, in newtons.</summary>
    public Vector3 StepForce { get; private set; }
    internal void ClearForces() => StepForce = Vector3.zero;

    public Vector3 GetPointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        => StepForce += mode == ForceMode.Acceleration ? force * mass : force;

    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
}

public static class Physics
{
    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

    /// <summary>Live, enabled, active colliders on the mask's layers; triggers unless told to ignore them
    /// (the engine's global default hits them).</summary>
    private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q != QueryTriggerInteraction.Ignore;
        foreach (var c in Collider.All)
            if (!c.WasCollected && c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                yield return c;
    }

    private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        foreach (var c in Candidates(mask, q))
            if (c.Cast(origin, dir, radius, max, out var h)) hits.Add(h);
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
        int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        hit = hits.Count > 0 ? hits[0] : default;
        return hits.Count > 0;
    }

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
        float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
        int n = Math.Min(hits.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }

    private static List<Collider> Overlap(Vector3 position, float radius, int mask, QueryTriggerInteraction q)
        => Candidates(mask, q).Where(c => c.Distance(position, out _, out _) < radius).ToList();

    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
        => new(Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray());

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var found = Overlap(position, radius, layerMask, queryTriggerInteraction);
        int n = Math.Min(found.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = found[i];
        return n;
    }

    /// <summary>How far and which way to move the first collider, placed at its given pose, out of the
    /// second. Only a sphere is computed as the first collider.</summary>
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
        Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero;
        distance = 0f;
        if (colliderA is not SphereCollider a) return false;
        // The second collider is taken where its own transform is; callers pass that pose.
        Vector3 c = positionA + rotationA * Vector3.Scale(a.center, a.transform.lossyScale);
        if (colliderB.Distance(c, out _, out var normal) is not { } d || d >= a.WorldRadius) return false;
        direction = normal;
        distance = a.WorldRadius - d;
        return true;
    }
}
