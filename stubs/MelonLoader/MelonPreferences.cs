// Stand-in for MelonLoader's preferences, not the real ones: categories of typed entries, saved
// as TOML tables to UserData/MelonPreferences.cfg and read back when an entry is created.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        // Guards the read-modify-write of the file, which several categories share.
        private static readonly object FileLock = new object();

        public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            lock (Categories)
            {
                var existing = Categories.Find(c => c.Identifier == identifier);
                if (existing != null) return existing;
                var saved = ReadFile().TryGetValue(identifier, out var table) ? table as TomlTable : null;
                var category = new MelonPreferences_Category(identifier, display_name ?? identifier, saved);
                Categories.Add(category);
                return category;
            }
        }

        public static MelonPreferences_Category GetCategory(string identifier)
        {
            lock (Categories) return Categories.Find(c => c.Identifier == identifier);
        }

        // Host control: save every category, as MelonLoader does when the game quits.
        public static void Save()
        {
            MelonPreferences_Category[] categories;
            lock (Categories) categories = Categories.ToArray();
            lock (FileLock)
            {
                var document = ReadFile();
                foreach (var category in categories) category.WriteTo(document);
                WriteFile(document);
            }
        }

        // Host control: forget the categories in memory (the file stays), for a fresh start in tests.
        public static void ResetForTests()
        {
            lock (Categories) Categories.Clear();
        }

        internal static void SaveCategory(MelonPreferences_Category category)
        {
            lock (FileLock)
            {
                var document = ReadFile();
                category.WriteTo(document);
                WriteFile(document);
            }
        }

        // A missing or unreadable file reads as empty, so every entry keeps its default.
        private static TomlDocument ReadFile()
        {
            string path = FilePath;
            lock (FileLock)
            {
                if (!File.Exists(path)) return TomlDocument.CreateEmpty();
                try
                {
                    return new TomlParser().Parse(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    MelonLogger.WriteWarning("MelonLoader", "Could not read " + path + ": " + ex.Message);
                    return TomlDocument.CreateEmpty();
                }
            }
        }

        // Every category is written as a [Category] table, never inline.
        private static void WriteFile(TomlDocument document)
        {
            foreach (var value in document.Entries.Values)
            {
                if (value is TomlTable table) table.ForceNoInline = true;
            }
            File.WriteAllText(FilePath, document.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        // The category's table as the file held it when the category was created.
        private readonly TomlTable _saved;

        internal MelonPreferences_Category(string identifier, string displayName, TomlTable saved)
        {
            Identifier = identifier;
            DisplayName = displayName;
            _saved = saved;
        }

        public string Identifier { get; }

        public string DisplayName { get; set; }

        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        /// <summary>
        /// The validator argument is ignored in this stub, whereas MelonLoader uses it to check or
        /// correct each value the entry takes.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false,
            object validator = null, string oldIdentifier = null)
        {
            var existing = Entries.Find(e => e.Identifier == identifier);
            if (existing != null)
            {
                return existing as MelonPreferences_Entry<T>
                    ?? throw new ArgumentException("Entry " + identifier + " already exists with another type.");
            }

            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value, display_name ?? identifier,
                description, is_hidden, dont_save_default);
            if (_saved != null)
            {
                if (_saved.TryGetValue(identifier, out var saved) || (oldIdentifier != null && _saved.TryGetValue(oldIdentifier, out saved)))
                {
                    entry.Load(saved);
                }
            }
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true)
        {
            MelonPreferences.SaveCategory(this);
            if (printmsg) MelonLogger.WriteMsg("MelonLoader", Logging.ColorARGB.White, "Saved preferences category " + Identifier);
        }

        internal void WriteTo(TomlDocument document)
        {
            TomlTable table = document.TryGetValue(Identifier, out var value) ? value as TomlTable : null;
            if (table == null)
            {
                table = new TomlTable();
                document.PutValue(Identifier, table);
            }
            foreach (var entry in Entries)
            {
                if (entry.DontSaveDefault && entry.IsDefault)
                {
                    table.Entries.Remove(entry.Identifier);
                    continue;
                }
                table.PutValue(entry.Identifier, entry.Save());
            }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, string displayName,
            string description, bool isHidden, bool dontSaveDefault)
        {
            Category = category;
            Identifier = identifier;
            DisplayName = displayName;
            Description = description;
            IsHidden = isHidden;
            DontSaveDefault = dontSaveDefault;
        }

        public MelonPreferences_Category Category { get; }

        public string Identifier { get; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public bool IsHidden { get; set; }

        public bool DontSaveDefault { get; set; }

        public abstract object BoxedValue { get; set; }

        public abstract void ResetToDefault();

        internal abstract bool IsDefault { get; }

        internal abstract TomlValue Save();

        internal abstract void Load(TomlValue saved);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue,
            string displayName, string description, bool isHidden, bool dontSaveDefault)
            : base(category, identifier, displayName, description, isHidden, dontSaveDefault)
        {
            // Only enums, bool, string, float, double and the built-in integer types other than
            // ulong are accepted here, and any other type throws, whereas MelonLoader serializes
            // further types, such as arrays and classes, through Tomlet's mapper.
            if (ToToml(defaultValue) == null)
            {
                throw new ArgumentException("This stand-in cannot store preferences of type " + typeof(T).Name + ".");
            }
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>
        /// A plain property in this stub: setting Value raises no change events and runs no
        /// validator, while MelonLoader's setter does both.
        /// </summary>
        public T Value { get; set; }

        public T DefaultValue { get; set; }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override void ResetToDefault() => Value = DefaultValue;

        internal override bool IsDefault => EqualityComparer<T>.Default.Equals(Value, DefaultValue);

        internal override TomlValue Save() => ToToml(Value);

        // A saved value of the wrong kind or out of range leaves the default in place.
        internal override void Load(TomlValue saved)
        {
            if (FromToml(saved, out T value)) Value = value;
        }

        // Enums are kept by name, numbers as TOML integers or floats, plus bools and strings.
        private static TomlValue ToToml(T value)
        {
            Type type = typeof(T);
            object boxed = value;
            if (type.IsEnum) return new TomlString(boxed?.ToString() ?? "");
            if (type == typeof(bool)) return TomlBoolean.ValueOf((bool)boxed);
            if (type == typeof(string)) return new TomlString((string)boxed ?? "");
            if (type == typeof(float)) return new TomlDouble(double.Parse(((float)boxed).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
            if (type == typeof(double)) return new TomlDouble((double)boxed);
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(uint) || type == typeof(ushort) || type == typeof(sbyte))
            {
                return new TomlLong(Convert.ToInt64(boxed, CultureInfo.InvariantCulture));
            }
            return null;
        }

        private static bool FromToml(TomlValue saved, out T value)
        {
            value = default;
            Type type = typeof(T);
            try
            {
                object read = null;
                if (type.IsEnum)
                {
                    if (saved is TomlString name && Enum.TryParse(type, name.Value, true, out object parsed)) read = parsed;
                    else if (saved is TomlLong number) read = Enum.ToObject(type, number.Value);
                }
                else if (type == typeof(bool))
                {
                    if (saved is TomlBoolean flag) read = flag.Value;
                }
                else if (type == typeof(string))
                {
                    if (saved is TomlString text) read = text.Value;
                }
                else if (type == typeof(float) || type == typeof(double))
                {
                    if (saved is TomlDouble real) read = Convert.ChangeType(real.Value, type, CultureInfo.InvariantCulture);
                    else if (saved is TomlLong whole) read = Convert.ChangeType(whole.Value, type, CultureInfo.InvariantCulture);
                }
                else if (saved is TomlLong integer)
                {
                    read = Convert.ChangeType(integer.Value, type, CultureInfo.InvariantCulture);
                }
                if (read == null) return false;
                value = (T)read;
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }
    }
}
