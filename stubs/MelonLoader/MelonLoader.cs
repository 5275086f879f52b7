// Stand-in for the MelonLoader mod loader: the mod base class and the attribute the loader finds a mod by,
// a logger writing to the console, preferences kept in one plain file in UserData, and coroutines that
// the host loop (stubs/Host) runs once a frame.
using System.Collections;
using System.Globalization;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}

namespace MelonLoader
{
    /// <summary>Names the assembly's mod class; the loader starts that class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        /// <summary>Stand-in only: every line logged since the host started.</summary>
        public static readonly List<string> Lines = new();

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write("", text);
            public void Warning(string text) => Write("[Warning] ", text);
            public void Error(string text) => Write("[Error] ", text);

            private void Write(string level, string text)
            {
                var line = $"[{_name}] {level}{text}";
                lock (Lines) Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        /// <summary>What the file held when it was read: category/entry to text.</summary>
        private static Dictionary<string, string> _stored;

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        internal static void Reset()
        {
            Categories.Clear();
            _stored = null;
        }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = Categories.Find(x => x.Identifier == identifier);
            if (c == null) Categories.Add(c = new MelonPreferences_Category(identifier));
            return c;
        }

        internal static string Stored(string category, string entry)
        {
            if (_stored == null)
            {
                _stored = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                {
                    string section = "";
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        var line = raw.Trim();
                        // Values are taken as the raw text after '=', so a file in the real
                        // loader's TOML format would keep the quotes around string values when
                        // read here.
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                        else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                            _stored[section + "/" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                    }
                }
            }
            return _stored.TryGetValue(category + "/" + entry, out var v) ? v : null;
        }

        /// <summary>Writes every category, keeping what the file holds for entries not created this run.</summary>
        internal static void Save()
        {
            Stored("", "");
            foreach (var c in Categories)
                foreach (var e in c.Entries) _stored[c.Identifier + "/" + e.Identifier] = e.Text;
            // Written as plain "key = value" lines under [category] headers, not as the TOML the
            // real loader writes to this file.
            var lines = new List<string>();
            foreach (var group in _stored.GroupBy(kv => kv.Key[..kv.Key.IndexOf('/')]))
            {
                lines.Add($"[{group.Key}]");
                foreach (var kv in group)
                {
                    var entry = Categories.Find(c => c.Identifier == group.Key)?.Entries.Find(e => group.Key + "/" + e.Identifier == kv.Key);
                    if (!string.IsNullOrEmpty(entry?.Description)) lines.Add("# " + entry.Description);
                    lines.Add($"{kv.Key[(group.Key.Length + 1)..]} = {kv.Value}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        public string Identifier { get; }
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>An entry starts at the value the file holds for it, else at its default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false)
        {
            if (Entries.Find(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, description, is_hidden);
            var stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored != null)
            {
                try { entry.Value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// printmsg is ignored and nothing is logged, whereas in the real loader the flag controls
        /// a message that the preferences were saved.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected init; }
        public string Description { get; protected init; }
        public bool IsHidden { get; protected init; }
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal MelonPreferences_Entry(string identifier, T defaultValue, string description, bool hidden)
        {
            Identifier = identifier;
            Description = description;
            IsHidden = hidden;
            Value = defaultValue;
        }

        /// <summary>
        /// Every value is lowercased here, string entries included, whereas the real loader keeps
        /// string values as written.
        /// </summary>
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture)!.ToLowerInvariant();
    }

    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new();
            public float WakeAt;
        }

        private static readonly List<Routine> Running = new();
        public static bool Any => Running.Count > 0;

        internal static void Reset() => Running.Clear();

        /// <summary>Runs at once up to its first yield, then once a frame from the host.</summary>
        public static object Start(IEnumerator routine)
        {
            var r = new Routine();
            r.Stack.Push(routine);
            Running.Add(r);
            Step(r);
            return r;
        }

        internal static void Tick()
        {
            foreach (var r in Running.ToArray())
                if (Time.time >= r.WakeAt) Step(r);
        }

        private static void Step(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    new MelonLogger.Instance("MelonCoroutines").Error(e.ToString());
                    break;
                }
                if (!more) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    case WaitForSeconds w: r.WakeAt = Time.time + w.Seconds; return;
                    default: return;
                }
            }
            Running.Remove(r);
        }
    }
}
