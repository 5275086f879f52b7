using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using StandIn;
using UnityEngine;

namespace OpenSlingExample;

/// <summary>
/// The stand-in game content: two levels with a floor and a player rig, a rifle and a pistol. The floor's
/// top is at y = 0 and the rig stands at the origin facing +z.
/// </summary>
public static class Scene
{
    public const string Baseline = "c2534c5a-61b3-4f97-9059-79155363656e";
    public const string SecondLevel = "c2534c5a-2c4c-4b44-b076-203b5363656e";
    public const string RifleCrate = "c1534c5a-a6b5-4177-beb8-04d947756e41";
    public const string PistolCrate = "c1534c5a-fcfc-4f43-8fb0-d29531393131";

    /// <summary>Where the baseline level puts its rifle: lying across in front of the player, 0.2 m up.</summary>
    public static readonly Vector3 RifleSpot = new(0f, 0.2f, 1f);

    /// <summary>
    /// The host calls these builders when a load completes or BoneLib spawns a crate, so every call
    /// builds new objects.
    /// </summary>
    public static void Register()
    {
        Host.RegisterLevel(Baseline, "Baseline", () =>
        {
            Level();
            Place(Rifle(), RifleSpot);
            // Place turns both guns to fire along +x, so the pistol lies 0.8 m further along that
            // line: the rifle centred at (0, 0.2, 1), the pistol at (0.8, 0.2, 1).
            Place(Pistol(), RifleSpot + new Vector3(0.8f, 0f, 0f));
        });
        Host.RegisterLevel(SecondLevel, "Second Level", Level);
        // Rifle has optional parameters, so unlike Pistol on the next line it cannot stand as a
        // method group for Func<GameObject>; the lambda calls it with its defaults.
        Host.RegisterCrate(RifleCrate, () => Rifle());
        Host.RegisterCrate(PistolCrate, Pistol);
    }

    public static GameObject Place(GameObject go, Vector3 at)
    {
        // LookRotation(Vector3.right) turns the object's local +z, along which each gun's hull and
        // fire point lie, onto world +x, across the rig's +z view.
        go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(Vector3.right));
        return go;
    }

    public static void Level()
    {
        var floor = new GameObject("Floor");
        // The box is centred 1 m down and is 2 m tall, and it reaches 10 m from the origin along x
        // and z.
        floor.transform.position = new Vector3(0f, -1f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(20f, 2f, 20f);
        Rig(Vector3.zero);
    }

    private static Transform Part(string name, Vector3 local, Transform parent)
    {
        var t = new GameObject(name).transform;
        // Passing false keeps the local values rather than the world position, so every offset in
        // this class is relative to its parent, and a rig built at other feet carries all its
        // parts along.
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    private static T Add<T>(string name, Vector3 local, Transform parent) where T : Component, new()
        => Part(name, local, parent).gameObject.AddComponent<T>();

    /// <summary>A player rig: head, pelvis, both hands with palms and bodies, both controllers, an avatar
    /// with its bones and chest ellipse, a back slot behind the chest and a holster at the hip.</summary>
    public static RigManager Rig(Vector3 feet)
    {
        var root = new GameObject("RigManager");
        root.transform.position = feet;
        var rig = root.AddComponent<RigManager>();
        var physics = rig.physicsRig = Add<PhysicsRig>("PhysicsRig", Vector3.zero, root.transform);
        physics.m_pelvis = Part("Pelvis", new Vector3(0f, 1f, 0f), physics.transform);
        physics.m_head = Part("Head", new Vector3(0f, 1.65f, 0f), physics.transform);
        Hand MakeHand(string name, float x)
        {
            // Each hand is 1.1 m up, 0.3 m forward and 0.25 m to its side, with its palm 4 cm
            // further forward; the controllers below sit at the same points.
            var hand = Add<Hand>(name, new Vector3(x, 1.1f, 0.3f), physics.transform);
            hand.gameObject.AddComponent<Rigidbody>().mass = 0.5f;
            hand.palmPositionTransform = Part("Palm", new Vector3(0f, 0f, 0.04f), hand.transform);
            return hand;
        }
        physics.leftHand = MakeHand("Hand (left)", -0.25f);
        physics.rightHand = MakeHand("Hand (right)", 0.25f);
        var controllers = rig.controllerRig = Add<ControllerRig>("ControllerRig", Vector3.zero, root.transform);
        controllers.leftController = Add<BaseController>("Controller (left)", new Vector3(-0.25f, 1.1f, 0.3f), controllers.transform);
        controllers.rightController = Add<BaseController>("Controller (right)", new Vector3(0.25f, 1.1f, 0.3f), controllers.transform);

        var avatar = rig.avatar = Add<Avatar>("Avatar", Vector3.zero, root.transform);
        avatar.animator = avatar.gameObject.AddComponent<Animator>();
        void Bone(HumanBodyBones bone, Vector3 at) => avatar.animator.SetBoneTransform(bone, Part(bone.ToString(), at, avatar.transform));
        Bone(HumanBodyBones.Hips, new Vector3(0f, 1f, 0f));
        Bone(HumanBodyBones.Chest, new Vector3(0f, 1.3f, 0f));
        Bone(HumanBodyBones.Neck, new Vector3(0f, 1.5f, 0f));
        Bone(HumanBodyBones.Head, new Vector3(0f, 1.65f, 0f));
        Bone(HumanBodyBones.LeftUpperArm, new Vector3(-0.18f, 1.45f, 0f));
        Bone(HumanBodyBones.RightUpperArm, new Vector3(0.18f, 1.45f, 0f));
        avatar._chestEllipseX = 0.16f;
        avatar._chestEllipseZ = 0.11f;
        avatar._chestEllipseNegZ = 0.12f;

        // Both slots hang from the rig root rather than from the physics rig: the back slot 0.18 m
        // behind and 0.1 m right at chest height, the holster out at the right hip.
        Add<InventorySlotReceiver>("Back Slot", new Vector3(0.1f, 1.35f, -0.18f), root.transform);
        Add<InventorySlotReceiver>("Hip Holster", new Vector3(0.22f, 0.95f, 0.05f), root.transform);
        return rig;
    }

    /// <summary>A rifle: a 0.8 m hull along its line of fire, a trigger grip, 3.5 kg.</summary>
    public static GameObject Rifle(string barcode = RifleCrate, string title = "Rifle")
        => Gun("Rifle", barcode, title, new Vector3(0.06f, 0.14f, 0.8f), 3.5f, "Rifle", "Gun");

    public static GameObject Pistol()
        => Gun("Pistol", PistolCrate, "Pistol", new Vector3(0.04f, 0.13f, 0.2f), 1f, "Pistol", "Gun");

    private static GameObject Gun(string name, string barcode, string title, Vector3 hull, float mass, params string[] tags)
    {
        var root = new GameObject(name);
        var rb = root.AddComponent<Rigidbody>();
        // The tensor scales the squared hull sizes by mass / 12; for the rifle (0.06 × 0.14 × 0.8
        // m, 3.5 kg) it is about (0.192, 0.188, 0.0068) kg·m².
        rb.mass = mass;
        // A solid box's inertia about its centre.
        rb.inertiaTensor = new Vector3(hull.y * hull.y + hull.z * hull.z, hull.x * hull.x + hull.z * hull.z,
            hull.x * hull.x + hull.y * hull.y) * (mass / 12f);
        // The tags are fixed per builder, so Rifle called with another barcode still gets "Rifle"
        // and "Gun".
        var crate = new SpawnableCrate { Barcode = new Barcode(barcode), Title = title };
        crate.Tags.AddRange(tags);
        root.AddComponent<Poolee>().SpawnableCrate = crate;
        root.AddComponent<InteractableHost>();
        root.AddComponent<WeaponSlot>();
        Add<BoxCollider>("Hull", Vector3.zero, root.transform).size = hull;
        var gun = root.AddComponent<Gun>();
        // For the rifle, the fire point is 0.4 m ahead of the centre at the hull's front face, and
        // the grip is 0.16 m behind the centre.
        gun.firePointTransform = Part("FirePoint", new Vector3(0f, 0.03f, hull.z * 0.5f), root.transform);
        gun.triggerGrip = Add<Grip>("Grip", new Vector3(0f, -0.06f, -hull.z * 0.2f), root.transform);
        return root;
    }
}
