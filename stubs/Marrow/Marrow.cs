// Stand-in for the game's Marrow SDK: guns, grips, hands, controllers and the player rig as plain components
// whose fields the host sets, crates with barcodes, and the scene streamer that loads the levels the host
// registers (stubs/Host).
using Il2CppSLZ.Marrow.Warehouse;
using StandIn;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
        public Grip triggerGrip;
    }

    public class Grip : MonoBehaviour
    {
        public readonly Il2CppSystem.Collections.Generic.List<Hand> attachedHands = new();

        /// <summary>The hand takes hold of this grip.</summary>
        public void OnGrabConfirm(Hand hand, bool isInstant)
        {
            hand.DetachObject();
            hand.m_CurrentAttachedGO = gameObject;
            hand.AttachedGrip = this;
            attachedHands.Add(hand);
        }
    }

    /// <summary>Pulling marks the object's host as being pulled; nothing moves it (there is no solver).</summary>
    public sealed class ForcePullGrip : MonoBehaviour
    {
        public void Pull(Hand hand)
        {
            var host = GetComponentInParent<InteractableHost>();
            if (host != null) host.IsPulling = true;
        }
    }

    public sealed class InteractableHost : MonoBehaviour
    {
        public bool IsPulling;
    }

    public sealed class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO;
        public Transform palmPositionTransform;
        internal Grip AttachedGrip;

        public bool HasAttachedObject() => m_CurrentAttachedGO != null;

        public void DetachObject()
        {
            AttachedGrip?.attachedHands.Remove(this);
            AttachedGrip = null;
            m_CurrentAttachedGO = null;
        }
    }

    public class BaseController : MonoBehaviour
    {
        public float GripForce;
        public float GetGripForce() => GripForce;
    }

    public sealed class PhysicsRig : MonoBehaviour
    {
        public Transform m_pelvis, m_head;
        public Hand leftHand, rightHand;
    }

    public sealed class ControllerRig : MonoBehaviour
    {
        public BaseController leftController, rightController;
    }

    public sealed class Avatar : MonoBehaviour
    {
        public Animator animator;
        public float _chestEllipseX, _chestEllipseZ, _chestEllipseNegZ;
    }

    public sealed class RigManager : MonoBehaviour
    {
        public Avatar avatar;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;

        /// <summary>Puts the rig's feet at the position, facing the level direction.</summary>
        public void Teleport(Vector3 feetPosition, Vector3 forward, bool zeroVelocity)
        {
            forward.y = 0f;
            transform.SetPositionAndRotation(feetPosition,
                forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : transform.rotation);
        }
    }

    /// <summary>What a gun carries so that an inventory slot can hold it.</summary>
    public sealed class WeaponSlot : MonoBehaviour { }

    public sealed class InventorySlotReceiver : MonoBehaviour
    {
        public WeaponSlot _slottedWeapon;
    }
}

namespace Il2CppSLZ.Marrow.Input
{
    public sealed class XRController : Il2CppSLZ.Marrow.BaseController
    {
        public Vector2 Joystick2DAxis;
        public bool AButton, AButtonDown, AButtonUp, GripButton, GripButtonDown, GripButtonUp;
        public float Grip;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode
    {
        public string ID { get; }
        public Barcode(string id) { ID = id; }
    }

    public sealed class SpawnableCrate
    {
        public Barcode Barcode;
        public string Title;
        public Il2CppSystem.Collections.Generic.List<string> Tags = new();
    }

    public sealed class LevelCrate
    {
        public Barcode Barcode;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>Marks a spawned object with the crate it came from.</summary>
    public sealed class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public sealed class StreamSession
    {
        public LevelCrate Level { get; internal set; }
    }

    public static class SceneStreamer
    {
        public static StreamSession Session { get; } = new();

        /// <summary>Unloads the level and loads the one with the barcode over the next frames.</summary>
        public static void Load(Barcode level, Barcode loadLevel) => Host.LoadLevel(level.ID);
    }
}
