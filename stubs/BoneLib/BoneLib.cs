// Stand-in for the BoneLib mod library: level hooks the host fires, the player read from the rig the host
// built, crate spawning from the crates the host registers, and the BoneMenu as pages and elements that a
// host or a test finds by name and operates as a user would.
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo
    {
        public string barcode;
        public string title;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        internal static void Reset()
        {
            OnLevelLoaded = null;
            OnLevelUnloaded = null;
        }

        internal static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        internal static void LevelUnloaded() => OnLevelUnloaded?.Invoke();
    }

    public static class Player
    {
        /// <summary>The first active rig in the scene.</summary>
        public static RigManager RigManager
        {
            get
            {
                var rigs = UnityEngine.Object.FindObjectsOfType<RigManager>();
                return rigs.Length > 0 ? rigs[0] : null;
            }
        }

        public static Transform Head => RigManager?.physicsRig?.m_head;
        public static Hand LeftHand => RigManager?.physicsRig?.leftHand;
        public static Hand RightHand => RigManager?.physicsRig?.rightHand;
        public static BaseController LeftController => RigManager?.controllerRig?.leftController;
        public static BaseController RightController => RigManager?.controllerRig?.rightController;

        /// <summary>The component on what the hand holds, or null.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
        {
            var held = hand != null ? hand.m_CurrentAttachedGO : null;
            return held != null ? held.GetComponentInParent<T>() : null;
        }
    }

    public static class HelperMethods
    {
        public static bool IsLoading() => Host.Loading;

        /// <summary>Spawns the registered crate at once and hands the new object to the callback.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
            Action<GameObject> spawnAction)
        {
            var go = Host.Spawn(barcode);
            if (go == null) return;
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);
            spawnAction?.Invoke(go);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; }
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
    }

    public sealed class Page
    {
        private readonly List<Element> _elements = new();
        private readonly List<Page> _pages = new();

        public static Page Root { get; private set; } = new("Root", Color.white);
        internal static void Reset() => Root = new Page("Root", Color.white);

        public string Name { get; }
        public Color Color { get; }
        private Page(string name, Color color) { Name = name; Color = color; }

        public IReadOnlyList<Element> Elements => _elements;

        /// <summary>Stand-in only: the sub-page of that name, as a user would open it.</summary>
        public Page GetPage(string name) => _pages.Find(p => p.Name == name);

        /// <summary>Stand-in only: the element showing that name.</summary>
        public T Get<T>(string name) where T : Element => _elements.OfType<T>().FirstOrDefault(e => e.ElementName == name);

        public Page CreatePage(string name, Color color)
        {
            var p = new Page(name, color);
            _pages.Add(p);
            return p;
        }

        private T Add<T>(T e) where T : Element
        {
            _elements.Add(e);
            return e;
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
            => Add(new BoolElement(name, color, startValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback)
            => Add(new EnumElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue,
            float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, minValue, maxValue, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback)
            => Add(new FunctionElement(name, color, callback));
    }

    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;
        protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public T Value { get; set; }
        protected virtual T Bound(T value) => value;

        /// <summary>Stand-in only: the user sets the element to this value.</summary>
        public void Set(T value)
        {
            Value = Bound(value);
            _callback?.Invoke(Value);
        }
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }
    }

    public sealed class EnumElement : ValueElement<Enum>
    {
        internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color, value, callback) { }
    }

    public sealed class FloatElement : ValueElement<float>
    {
        private readonly float _min, _max;
        internal FloatElement(string name, Color color, float value, float min, float max, Action<float> callback)
            : base(name, color, value, callback)
        {
            _min = min;
            _max = max;
        }

        /// <summary>The user steps the value only within the bounds.</summary>
        protected override float Bound(float value) => Mathf.Clamp(value, _min, _max);
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        internal FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }

        /// <summary>Stand-in only: the user presses it.</summary>
        public void Press() => _callback?.Invoke();
    }
}
