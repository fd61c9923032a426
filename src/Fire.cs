using Keystone;
using System;
using UnityEngine;

namespace EngineFlames
{
    /// <summary>
    /// The engine flames' settings, registered as a Keystone page, with the state that the rest of the mod shares.
    /// </summary>
    internal static class Fire
    {
        // The version.
        public const string Version = "0.8.0";

        // Their settings (read where the flames are drawn). Null while the page is not registered.
        public static Mod Page;
        public static Toggle On;
        public static Toggle Hide;
        public static Toggle Reentry;
        public static Toggle ReentryHideStock;
        public static Toggle ReentryFar;
        public static Toggle Lighting;
        public static Toggle Vacuum;
        public static Toggle Moments;
        public static Toggle Bells;
        public static Toggle Rcs;
        public static Slider Glow;
        public static Slider Long;
        public static Slider Wide;
        public static Slider ReentryGlow;
        public static Slider Takes;
        public static Slider Least;
        public static Slider LightBy;
        public static Slider BellHeat;
        public static Slider Uneven;
        public static Slider Wavers;
        public static Toggle Igniter;

        // The value of a slider, or installed when their page is not registered.
        public static float Of(Slider slider, float installed)
        {
            // The cast to object makes this a plain reference test, so no operator or conversion
            // that Slider defines is used. A slider that was never registered gives the installed
            // value, not a read of the slider.
            return (object)slider == null ? installed : (float)slider;
        }

        // Whether a switch is on (shown when there is no page).
        public static bool Shown(Toggle toggle)
        {
            // A missing switch counts as on, so without a page every feature a switch governs
            // still runs.
            return (object)toggle == null || (bool)toggle;
        }

        // Marks the settings that follow as advanced or simple. A Keystone build without these calls
        // throws, which is ignored, and the settings are then shown as they are.
        private static void Fine(bool fine)
        {
            // Every exception is swallowed. This includes the one raised when Advanced or Simple
            // cannot be compiled against an older Keystone, which surfaces here because those
            // methods are never inlined.
            try {
                if (fine) {
                    Advanced(Page);
                } else {
                    Simple(Page);
                }
            } catch (Exception) { }
        }

        // Set in Advanced (kept out of line, so that a missing call only fails here).
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Advanced(Mod page)
        {
            page.Advanced();
        }

        // As above, Simple.
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Simple(Mod page)
        {
            page.Simple();
        }

        // The frame in which the game last said the flight was ready.
        private static int readyFrame = -100;

        // Whether a flight has its main loop running, with a loaded vessel: ready, or ready within the last
        // few frames.
        public static bool FlightReady {
            get {
                if (FlightGlobals.ready) {
                    // This frame is remembered so that the next few frames can still count as
                    // ready.
                    readyFrame = Time.frameCount;
                    return true;
                }
                Vessel v = FlightGlobals.ActiveVessel;
                // These frames bridge short drops of FlightGlobals.ready. For example, if ready
                // was last seen at frame 200, frames 201 to 205 still count when the active vessel
                // is loaded and has a main body, and frame 206 does not. Because readyFrame starts
                // at -100, this never holds before the game has once been ready.
                return HighLogic.LoadedSceneIsFlight && Time.frameCount - readyFrame <= 5 &&
                       v != null && v.loaded && v.mainBody != null;
            }
        }

        // Read the settings.
        public static void Setup()
        {
            // Setup may run more than once. It registers again only when there is no page yet, or
            // when the page that Keystone holds under this name is no longer this one.
            if ((object)Page != null && (object)Kit.Find("Engine Flames") == (object)Page) {
                return;
            }
            // Page must be set before any Fine call, since Fine marks settings on it.
            Page = Kit.Register("Engine Flames", Version,
                                            "A rocket engine's exhaust as burning gas: it leaves the nozzle, is slowed and stirred by the air, widens, " +
                                "cools and strikes the ground, and is drawn as a true volume. It burns in the air of the Volumetric " +
                                "Explosions mod, which it needs.");
            On = Page.Toggle("on", "Engine flames", true, "Off: the flames the game (or the Waterfall mod) draws.");
            Glow = Page.Slider("glow", "How bright", 1f, 0.2f, 3f, "", 2,
                                            "How bright the flames are.");
            Long = Page.Slider("long", "How long", 1f, 0.4f, 2.5f, "", 2,
                                            "How long the flames are.");
            Wide = Page.Slider("wide", "How wide", 1f, 0.5f, 2f, "", 2,
                                            "How wide the flames are. A nozzle's width is measured from the engine's model " +
                                            "(or, where that cannot be done, worked out from its thrust); this corrects it.");
            // The advanced ones: the flame at low throttle, and how unevenly it comes out and wavers.
            Fine(true);
            // This is a share of full-throttle length. At 0.3, a flame throttled right down is 0.3
            // of its full length; at 1 it keeps its full length.
            Least = Page.Slider("least", "Flame at the least throttle", 0.3f, 0.1f, 1f, "", 2,
                                            "How long a flame is with its engine throttled right down, against its length at full throttle: 1, as long " +
                                            "whatever the throttle.");
            Uneven = Page.Slider("uneven", "How unevenly the gas comes out", 1f, 0f, 3f, "", 2,
                                            "How unevenly a flame's gas leaves the nozzle, in pulses and lumps: 0 perfectly even.");
            // This is a share of the jet's reach. At 0.05, a jet reaching 10 m wavers about 0.5 m
            // aside.
            Wavers = Page.Slider("wavers", "How far the jet wavers", 0.05f, 0f, 0.2f, "", 3,
                                            "How far aside the whole jet wavers, against how far it goes on.");
            Fine(false);
            Hide = Page.Toggle("hide", "Hide the game's own flames", true,
                                            "While a flame of this mod's is drawn for an engine, the flames the game or Waterfall draws for it are hidden. Smoke is left.");
            Vacuum = Page.Toggle("vacuum", "Flames in a vacuum", true,
                                            "Off: where there is next to no air (high above the ground, or on a world with none), no flame of this mod's " +
                                            "is drawn, and the game's own (or Waterfall's) is left as it is.");
            Moments = Page.Toggle("moments", "Engines start and stop as real ones do", true,
                                            "A flame builds over a second as an engine starts (a kerosene engine with the green flash of its igniter, a " +
                                            "solid motor in a burst), falls back as it stops (a solid motor tails off in chuffs), and flickers as the " +
                                            "tanks run dry. Off: the flame comes and goes at once, as the game's does.");
            // The advanced ones: how long the engines take to start and stop, and the igniter's flash.
            Fine(true);
            // This multiplies the start-up time of about a second. At 0.25 a flame builds in about
            // a quarter second; at 3, in about three seconds.
            Takes = Page.Slider("takes", "How long they take to start and stop", 1f, 0.25f, 3f, "x", 2,
                                            "How long a flame takes to build as its engine lights (about a second, as installed) and to tail off as it stops.");
            Igniter = Page.Toggle("igniter", "A kerosene engine's green igniter flash", true,
                                            "As a kerosene engine lights, its igniter's green flash for the first half second (with Volumetric Explosions " +
                                            "0.8.0 or later).");
            Fine(false);
            Bells = Page.Toggle("bells", "Vacuum engines' bells glow with heat", true,
                                            "An engine made for vacuum has a long nozzle that nothing cools but its own light: through a long burn it " +
                                            "heats until it glows dull red, then orange, and after the burn it cools within seconds, as the bells of " +
                                            "real upper stages do.");
            Fine(true);
            BellHeat = Page.Slider("bellheat", "How fast the bells heat and cool", 1f, 0.25f, 4f, "x", 2,
                                            "How quickly a vacuum engine's bell comes to its glow through a burn, and cools after it.");
            Fine(false);
            Rcs = Page.Toggle("rcs", "RCS puffs", true,
                                            "RCS thrusters' jets as they look, gas catching the sun: bright cones seen towards the sun, with a flash as " +
                                            "each pulse begins; faint wisps side on; nothing in a planet's shadow. A faint salmon glow at a Vernor's " +
                                            "nozzle; a short whitish puff in air. In place of the game's white jets and Waterfall's plumes (hidden on " +
                                            "those parts while this is on, with \"Hide the game's own flames\").");
            Lighting = Page.Toggle("light", "Flames light what is round them", true,
                                            "A running engine's flame lights the craft and the ground it strikes, more strongly as the daylight goes. Where " +
                                            "Natural Light or the Engine Lighting mod is installed, they light it instead.");
            Fine(true);
            LightBy = Page.Slider("lightby", "How strongly", 1f, 0.2f, 3f, "x", 2,
                                            "How strongly a flame lights the craft and the ground (this mod's own light: not Natural Light's or Engine " +
                                            "Lighting's).");
            Fine(false);
        }

        // A line in the log.
        public static void Log(string text)
        {
            Kit.Log("Engine Flames", text);
        }

        // Why it is not on, or "".
        public static string Why = "";
    }

    // At game start: the settings.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class FlamesAtStart : MonoBehaviour
    {
        private void Awake()
        {
            // The add-on starts instantly and once, so the settings exist before any flight scene
            // reads them.
            Fire.Setup();
            // Nothing is left to do after setup, so the object removes itself.
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
