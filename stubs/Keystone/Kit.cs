// A small working replacement for the settings library (not the library itself): a mod registers a page of
// switches and sliders, which its window draws, followed by the mod's own panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        private static readonly Dictionary<string, Mod> pages = new Dictionary<string, Mod>();

        // A new page under the name, in place of any held before.
        public static Mod Register(string name, string version, string about)
        {
            return pages[name] = new Mod(name, version, about);
        }

        public static Mod Find(string name)
        {
            Mod page;
            return pages.TryGetValue(name, out page) ? page : null;
        }

        // A line in the game's log, naming the page it comes from.
        public static void Log(string name, string text)
        {
            Console.WriteLine("[" + name + "] " + text);
        }
    }

    public static class Host
    {
        // The small label style that panels are drawn in.
        public static readonly GUIStyle Small = new GUIStyle { fontSize = 11 };
    }

    public sealed class Mod
    {
        private readonly List<Setting> settings = new List<Setting>();
        private bool advanced;

        internal Mod(string name, string version, string about)
        {
            Name = name;
            Version = version;
            About = about;
        }

        public string Name { get; private set; }
        public string Version { get; private set; }
        public string About { get; private set; }

        // Drawn by the window under the settings.
        public Action Panel;

        // The settings in the order they were registered.
        public IList<Setting> Settings { get { return settings.AsReadOnly(); } }

        // The setting under a key, or null.
        public Setting this[string key]
        {
            get { return settings.Find(s => s.Key == key); }
        }

        // The settings registered from here on are advanced ones, until Simple.
        public void Advanced() { advanced = true; }
        public void Simple() { advanced = false; }

        public Toggle Toggle(string key, string label, bool value, string help)
        {
            return Add(new Toggle(value), key, label, help);
        }

        public Slider Slider(string key, string label, float value, float min, float max, string unit, int digits, string help)
        {
            return Add(new Slider(value, min, max, unit, digits), key, label, help);
        }

        private T Add<T>(T setting, string key, string label, string help) where T : Setting
        {
            setting.Key = key;
            setting.Label = label;
            setting.Advanced = advanced;
            settings.Add(setting);
            return setting;
        }

        // The page in its window: its title and what the mod does, each setting's label and value (the
        // advanced ones marked), then the panel.
        public void Draw()
        {
            GUILayout.Label(Name + " " + Version, Host.Small);
            GUILayout.Label(About, Host.Small);
            foreach (Setting s in settings)
                GUILayout.Label((s.Advanced ? "  (advanced) " : "  ") + s.Label + ": " + s.Shown, Host.Small);
            if (Panel != null) Panel();
        }
    }

    public abstract class Setting
    {
        public string Key { get; internal set; }
        public string Label { get; internal set; }
        public bool Advanced { get; internal set; }

        // The value as the window shows it.
        public abstract string Shown { get; }
    }

    public sealed class Toggle : Setting
    {
        internal Toggle(bool value) { On = value; }

        public bool On { get; set; }
        public override string Shown { get { return On ? "on" : "off"; } }

        public static implicit operator bool(Toggle toggle) { return toggle.On; }
    }

    public sealed class Slider : Setting
    {
        private float value;

        internal Slider(float value, float min, float max, string unit, int digits)
        {
            Min = min;
            Max = max;
            Unit = unit;
            Digits = digits;
            Value = value;
        }

        public float Min { get; private set; }
        public float Max { get; private set; }
        public string Unit { get; private set; }
        public int Digits { get; private set; }

        // As a player moves it: it keeps to its range.
        public float Value
        {
            get { return value; }
            set { this.value = Mathf.Clamp(value, Min, Max); }
        }

        public override string Shown
        {
            get { return value.ToString("F" + Digits, CultureInfo.InvariantCulture) + Unit; }
        }

        public static implicit operator float(Slider slider) { return slider.value; }
    }
}
