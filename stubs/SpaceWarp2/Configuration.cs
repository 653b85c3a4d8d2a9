// Stand-in for SpaceWarp2's configuration (SpaceWarp2.API.Configuration): each mod's values in a plain
// "[Section]" / "Key = Value" file, read when the mod binds its entries and written back with the defaults it adds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SpaceWarp2.API.Input;

namespace SpaceWarp2.API.Configuration
{
    public partial interface IConfigFile
    {
        IConfigSection GetOrCreateSection(string name, string localizedNameKey = null);
    }

    public partial interface IConfigSection
    {
        IConfigEntry<T> BindEntry<T>(string key, T defaultValue, string description, IConstraint constraint,
                                     string localizedNameKey, string localizedDescriptionKey, string[] tags);
    }

    public partial interface IConfigEntry<T>
    {
        T Value { get; set; }
    }

    /// <summary>A rule on the values an entry may take.</summary>
    public partial interface IConstraint
    {
        object Apply(object value);
    }

    /// <summary>Keeps a value between Min and Max.</summary>
    public partial class RangeConstraint<T> : IConstraint where T : IComparable<T>
    {
        public RangeConstraint(T min, T max, int steps, string format)
        {
            Min = min;
            Max = max;
            Steps = steps;
            Format = format;
        }

        public T Min { get; }
        public T Max { get; }
        public int Steps { get; }
        public string Format { get; }

        public object Apply(object value) =>
            value is T v ? (v.CompareTo(Min) < 0 ? Min : v.CompareTo(Max) > 0 ? Max : v) : value;
    }

    /// <summary>A typed view of a bound entry.</summary>
    public partial class ConfigValue<T>
    {
        readonly IConfigEntry<T> _entry;
        public ConfigValue(IConfigEntry<T> entry) => _entry = entry;
        public T Value { get => _entry.Value; set => _entry.Value = value; }
    }

    /// <summary>A configuration file: sections of "Key = Value" lines.</summary>
    public sealed partial class ConfigFile : IConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, Section> _sections = new Dictionary<string, Section>(StringComparer.Ordinal);
        readonly Dictionary<string, Dictionary<string, string>> _read =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!_read.TryGetValue(name, out current))
                        _read[name] = current = new Dictionary<string, string>(StringComparer.Ordinal);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (current != null && equals > 0)
                    current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public IConfigSection GetOrCreateSection(string name, string localizedNameKey = null)
        {
            if (!_sections.TryGetValue(name, out Section section))
            {
                _read.TryGetValue(name, out var values);
                _sections[name] = section = new Section(this, values ?? new Dictionary<string, string>());
            }
            return section;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (var (name, section) in _sections)
            {
                lines.Add($"[{name}]");
                foreach (var (key, entry) in section.Entries)
                {
                    lines.Add($"# {entry.Description}");
                    lines.Add($"{key} = {Write(entry.Boxed)}");
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }

        static string Write(object value) => value switch
        {
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        static bool TryRead<T>(string text, out T value)
        {
            value = default;
            try
            {
                object parsed = typeof(T) == typeof(KeyBind) ? KeyBind.Parse(text)
                    : typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text)
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }

        abstract class Entry
        {
            public string Description;
            public abstract object Boxed { get; }
        }

        sealed class Entry<T> : Entry, IConfigEntry<T>
        {
            public ConfigFile File;
            public IConstraint Constraint;
            T _value;
            public override object Boxed => _value;

            public T Value
            {
                get => _value;
                set
                {
                    _value = Constraint == null ? value : (T)Constraint.Apply(value);
                    File?.Save();
                }
            }
        }

        sealed class Section : IConfigSection
        {
            readonly ConfigFile _file;
            readonly Dictionary<string, string> _values;
            public readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

            public Section(ConfigFile file, Dictionary<string, string> values)
            {
                _file = file;
                _values = values;
            }

            public IConfigEntry<T> BindEntry<T>(string key, T defaultValue, string description, IConstraint constraint,
                                                string localizedNameKey, string localizedDescriptionKey, string[] tags)
            {
                if (Entries.TryGetValue(key, out Entry bound) && bound is Entry<T> same)
                    return same;
                var entry = new Entry<T> { Description = description, Constraint = constraint };
                entry.Value = _values.TryGetValue(key, out string text) && TryRead(text, out T read) ? read : defaultValue;
                entry.File = _file;
                Entries[key] = entry;
                _file.Save();
                return entry;
            }
        }
    }
}
