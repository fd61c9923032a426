using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Keystone;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test flies a flight of its own: the game stand-in has loaded the plug-in and started it
    /// once, enters a flight with a world round an empty vessel, and leaves it after, with the page as installed.</summary>
    public abstract class Play : IDisposable
    {
        protected static readonly Mod Page;
        private static readonly Dictionary<Setting, object> installed = new Dictionary<Setting, object>();
        protected readonly Flight F;

        static Play()
        {
            Game.Start(new[] { "Keystone", "Flames", "VolumetricExplosions" }
                .Select(m => Path.Combine(AppContext.BaseDirectory, m + ".dll")).ToArray());
            Page = Kit.Find("Engine Flames");
            foreach (Setting s in Page.Settings) installed[s] = s is Toggle t ? t.On : (object)((Slider)s).Value;
        }

        protected Play()
        {
            Game.EnterFlight();
            F = new Flight();
        }

        public void Dispose()
        {
            Game.LeaveFlight();
            foreach (KeyValuePair<Setting, object> s in installed)
                if (s.Key is Toggle t) t.On = (bool)s.Value; else ((Slider)s.Key).Value = (float)s.Value;
        }

        protected static void Set(string key, bool on) { ((Toggle)Page[key]).On = on; }
        protected static void Set(string key, float value) { ((Slider)Page[key]).Value = value; }

        /// <summary>A one-nozzle engine standing at x, its bell of radius .25 about .45 above the mouth.</summary>
        protected ModuleEngines Rocket(float x, float thrust, params string[] fuels)
        {
            return F.Engine("engine", 3f, thrust, .25f, 310f, 285f, new[] { new Vector3(x, 0f, 0f) }, fuels);
        }

        protected ModuleEngines Kerosene(float x, float thrust = 200f) { return Rocket(x, thrust, "LiquidFuel", "Oxidizer"); }

        /// <summary>A hydrogen vacuum engine at the origin, its bell of radius .3.</summary>
        protected ModuleEngines Vacuum()
        {
            return F.Engine("vacuum", 3f, 60f, .3f, 345f, 80f, new[] { Vector3.zero }, "LqdHydrogen", "Oxidizer");
        }

        protected static void Light(params ModuleEngines[] engines) { foreach (var e in engines) Flight.Throttle(e, 1f); }

        /// <summary>The exhausts the renderer took in the last rebuild, west to east.</summary>
        protected static List<Exhaust> Taken { get { return Sources.Taken.OrderBy(e => e.rim.x).ToList(); } }

        protected static Exhaust At(float x) { return Sources.Taken.Single(e => Math.Abs(e.rim.x - x) < .2f); }

        protected static string Panel() { return Said(Page.Panel); }

        /// <summary>What drawing writes, as the window would show it.</summary>
        protected static string Said(Action draw)
        {
            StringWriter w = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(w);
            try { draw(); } finally { Console.SetOut(was); }
            return w.ToString().Trim();
        }

        /// <summary>The lamps lit, by index: 0 and 2 by the flames, 1 and 3 on the ground.</summary>
        protected static Dictionary<int, UnityEngine.Light> Lamps()
        {
            return Flight.Lamps().ToDictionary(l => int.Parse(l.name.Substring(20)));
        }

        protected static Color Emissive(ModuleEngines e) { return Emissive(Flight.Bell(e)); }
        protected static Color Emissive(Material bell) { return bell.GetColor("_EmissiveColor"); }
    }
}
