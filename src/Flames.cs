using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace EngineFlames
{
    /// <summary>Draws the game's rocket exhaust as a VE Sources volume, for the games and engines that name the propellants they burn.</summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Flames : MonoBehaviour
    {
        // How one fuel's flame is drawn; the flame's length for a nozzle is still
        // taken from the fuel, through Keystone.
        private sealed class Kind
        {
            public Keystone.Fuel Fuel;
            public string Name;
            public int Tint;
            public float Bright = 1f;
            public float Long = 1f;
            public float Wide = 1f;
            public Color Light = new Color(1f, .78f, .5f);
            public float Shines = 1f;
            // How bright this kind of flame is drawn where VE cannot take fuels.
            public float BrightWithoutFuels = 1f;
        }

        private static readonly Kind[] Kinds =
        {
            new Kind { Fuel = Keystone.Fuel.Kerosene, Name = "kerosene and oxygen", Tint = 0 },
            new Kind { Fuel = Keystone.Fuel.Hydrogen, Name = "hydrogen and oxygen", Tint = 4,
                       BrightWithoutFuels = 0.38f, Long = 1.1f, Light = new Color(.72f, .80f, 1f), Shines = .25f },
            new Kind { Fuel = Keystone.Fuel.Methane,  Name = "methane and oxygen", Tint = 5,
                       BrightWithoutFuels = 0.60f, Light = new Color(.78f, .74f, 1f), Shines = .5f },
            new Kind { Fuel = Keystone.Fuel.Clean,    Name = "fuels that keep", Tint = 6,
                       BrightWithoutFuels = 0.45f, Long = .9f, Light = new Color(1f, .82f, .70f), Shines = .45f },
            new Kind { Fuel = Keystone.Fuel.Solid,    Name = "solid fuel", Tint = 1, BrightWithoutFuels = 1.7f,
                       Wide = 1.1f, Light = new Color(1f, .88f, .70f), Shines = 1.6f },
            new Kind { Fuel = Keystone.Fuel.Mono,     Name = "monopropellant", Tint = 2, BrightWithoutFuels = 0.14f,
                       Long = .7f, Light = new Color(.90f, .90f, 1f), Shines = .08f },
            new Kind { Fuel = Keystone.Fuel.Heated,   Name = "fuel heated by a reactor", Tint = 7,
                       BrightWithoutFuels = 0.3f,
                       Light = new Color(1f, .55f, .45f), Shines = .3f },
        };

        // A jet's afterburner: not one of the rocket fuels, so its kind is named here.
        private static readonly Kind Afterburner = new Kind
        {
            Fuel = Keystone.Fuel.Unknown, Name = "a jet's afterburner", Tint = 9,
            BrightWithoutFuels = 0.5f, Long = 1f, Light = new Color(1f, .72f, .48f), Shines = .4f
        };

        private readonly List<Plume> plumes = new List<Plume>();

        /// <summary>An afterburner: a turbofan that keeps its air when it lights up.</summary>
        private static bool Afterburns(ModuleEngines engine, string part)
        {
            if (engine == null || !Feed.KnowsJets)
            {
                return false;
            }
            // Either a turbine or an intake-air propellant counts as breathing air.
            bool air = engine.engineType == EngineType.Turbine;
            foreach (Propellant p in engine.propellants)
            {
                if (p.name == "IntakeAir" || p.name == "IntakeAtm")
                {
                    air = true;
                }
            }
            if (!air)
            {
                return false;
            }
            string id = (engine.engineID ?? "").ToLowerInvariant();
            if (id.Contains("wet") || id.Contains("afterburn") || id.Contains("reheat") ||
                id.Contains("ramjet") || id.Contains("airbreathing"))
            {
                return true;
            }
            // The turbofan part: the engine it ships afterburns.
            return part == "turboFanEngine";
        }

        /// <summary>The flame an engine's exhaust is: what it is made of, or an afterburner.</summary>
        private static Kind Burns(ModuleEngines engine, string part)
        {
            Keystone.Fuel fuel = Keystone.Engines.Burns(engine, part);
            foreach (Kind kind in Kinds)
            {
                if (kind.Fuel == fuel)
                {
                    return kind;
                }
            }
            // Fuel kinds are matched first. An engine gets the afterburner kind only when its fuel
            // matches none of them.
            return Afterburns(engine, part) ? Afterburner : null;
        }

        /// <summary>
        /// Flames of the same kind on one vessel, from nozzles set close together and aimed alike,
        /// are joined into one, sized by their combined area.
        /// </summary>
        private void Merge()
        {
            // Joins checks Shown and Measured, which Asked only updates after this runs, so
            // nozzles are joined by the previous frame's state. A nozzle that lights this frame is
            // first joined on the next.
            int N = plumes.Count;
            // The arrays grow with 16 spare slots, so a few new plumes do not reallocate them
            // every frame. They are never shrunk, and only the first N entries are reset and read.
            if (joined == null || joined.Length < N) { joined = new int[N + 16]; joinedArea = new float[N + 16]; }
            for (int i = 0; i < N; i++) { joined[i] = i; joinedArea[i] = 0; }
            for (int a = 0; a < N; a++)
            {
                Plume P = plumes[a];
                if (!Joins(P) || alone) { continue; }
                Vector3 aim = P.Nozzle.forward;
                Vector3 at = P.Nozzle.position + aim * P.Rim;
                for (int b = a + 1; b < N; b++)
                {
                    Plume Q = plumes[b];
                    if (!Joins(Q) || Q.Kind != P.Kind || Q.Part.vessel != P.Part.vessel) { continue; }
                    Vector3 bim = Q.Nozzle.forward;
                    // A dot product of at least .966 keeps only nozzles aimed within about 15
                    // degrees of each other.
                    if (Vector3.Dot(aim, bim) < .966f) { continue; }
                    Vector3 off = Q.Nozzle.position + bim * Q.Rim - at;
                    float along = Vector3.Dot(off, aim);
                    float size = P.Radius + Q.Radius;
                    // This is the distance across the axis, squared: with radii 1 and 1, size is 2
                    // and nozzles more than 5 apart sideways are not joined.
                    if ((off - aim * along).sqrMagnitude > 6.25f * size * size) { continue; }
                    // Along the axis the limit is 3 sizes, so with radii 1 and 1 a nozzle more
                    // than 6 ahead or behind the other's rim is not joined.
                    if (Mathf.Abs(along) > 3 * size) { continue; }
                    int ra = Root(a), rb = Root(b);
                    // Each union links whole sets, not single plumes, so A-B and B-C put A, B and
                    // C under one root even when A and C are too far apart to join directly.
                    if (ra != rb) { joined[rb] = ra; }
                }
            }
            for (int i = 0; i < N; i++)
            {
                if (Joins(plumes[i]))
                {
                    // Areas add as radius squared: four joined nozzles of radius 1 sum to 4,
                    // giving a Together of 2.
                    joinedArea[Root(i)] += plumes[i].Radius * plumes[i].Radius;
                }
            }
            for (int i = 0; i < N; i++)
            {
                Plume P = plumes[i];
                // The Max only guards a sum below the plume's own area. Plumes that do not join
                // keep their own radius.
                P.Together = Joins(P) ? Mathf.Sqrt(Mathf.Max(joinedArea[Root(i)], P.Radius * P.Radius)) : P.Radius;
            }
        }

        private int Root(int i)
        {
            // This is path halving: each step points a node at its grandparent, so later lookups
            // walk shorter chains.
            while (joined[i] != i) { joined[i] = joined[joined[i]]; i = joined[i]; }
            return i;
        }

        /// <summary>Whether a plume is one combustion, worth joining with its neighbour.</summary>
        private static bool Joins(Plume p)
        {
            return p.Measured && p.Shown > 0.02f &&
                   p.Engine != null && p.Part != null && p.Nozzle != null &&
                   p.Part.vessel != null;
        }

        /// <summary>The burning flames, grouped by where they burn, for the lights.</summary>
        private readonly List<Group> groups = new List<Group>();
        /// <summary>
        /// The parent of each plume index in the joining sets.
        /// </summary>
        private int[] joined;
        /// <summary>
        /// The summed radius squared, held at each set's root.
        /// </summary>
        private float[] joinedArea;

        /// <summary>What the page says about the flames now.</summary>
        public static string Report = "";
        // Set once the jets' sway cannot be changed, so it is not tried again.
        private static bool jetsFailed;
        private static bool jetsMine;
        /// <summary>
        /// The real time of the next resend of the jets' sway.
        /// </summary>
        private static float jetsAt;
        private static float jetsUneven = 1f, jetsWavers = .05f;

        // How this game's atmosphere lights the sky, for a flame burning in it: the sun's direction and whether any light from it is left.
        private static readonly int weatherSun = Shader.PropertyToID("_WeatherShadowSun");
        private static readonly int weatherFade = Shader.PropertyToID("_WeatherShadowFade");

        /// <summary>
        /// The real time of the next engine search.
        /// </summary>
        private float lookAt;
        private static bool alone;

        private bool hooked;

        /// <summary>Asks Keystone to measure the engines ahead of time.</summary>
        private static void AskAhead()
        {
            Keystone.Engines.MeasureAhead = true;
        }

        /// <summary>Wires the Fire page to this game, and asks VE to make the volumes if it is there.</summary>
        private void Awake()
        {
            Fire.Setup();
            Fire.Page.Panel = Panel;
            if (Installed())
            {
                try { Feed.Hook(Asked); hooked = true; }
                catch (Exception e)
                {
                    // An installed VE whose asking point is not what this was built
                    // against: left alone on that game, said there and in the log.
                    Fire.Why = "Volumetric Explosions is installed but is not a version this works with (" + e.GetType().Name + "): the game's own flames are left.";
                    Fire.Log(Fire.Why);
                }
                // Asked only once VE's own asking point has been reached.
                if (hooked) { try { AskAhead(); } catch (Exception) { } }
            }
            else
            {
                // Reported on the page as well as in the log.
                Fire.Why = "The flames are made in the air of the Volumetric Explosions mod, which is not installed: the game's own flames are left.";
                Fire.Log(Fire.Why);
            }
        }

        /// <summary>Whether VE's Sources is loaded: a flame is drawn through it, so nothing of this runs without it.</summary>
        internal static bool Installed()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // With false, GetType returns null instead of throwing when the type is absent.
                if (a.GetType("VolumetricExplosions.Sources", false) != null) { return true; }
            }
            return false;
        }

        /// <summary>Takes the lights and the bells' glow away, and gives the game its own flames back.</summary>
        private void OnDestroy()
        {
            Lights.Gone();
            Glow.Gone();
            if (hooked) { try { Feed.Unhook(Asked); } catch (Exception) { } }
            // Every plume's renderers are given back, so no game flame stays hidden after this
            // goes.
            foreach (Plume p in plumes) { Show(p); }
            plumes.Clear();
            // The panel is cleared only while it is still this one's.
            if (Fire.Page != null && Fire.Page.Panel == (Action)Panel) { Fire.Page.Panel = null; }
        }

        private void Panel()
        {
            GUILayout.Label(Fire.Why.Length > 0 ? Fire.Why : Report, Keystone.Host.Small);
        }

        /// <summary>Puts back the game's own flame renderers that this turned off.</summary>
        private static void Show(Plume p)
        {
            foreach (Renderer r in p.Hidden)
            {
                if (r == null) { continue; }
                ParticleSystem ps = r.GetComponent<ParticleSystem>();
                // Particles are cleared before the renderer shows again, so those gathered while
                // hidden are not drawn all at once.
                if (ps != null) { ps.Clear(false); }
                r.forceRenderingOff = false;
            }
            p.Hidden.Clear();
            // With HidAt at 0, the next drawn frame hides the renderers again at once.
            p.HidAt = 0;
        }

        /// <summary>Finds the rocket engines and their nozzles, and keeps the list to the loaded vessels.</summary>
        private void Find()
        {
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || !v.loaded) { continue; }
                foreach (Part part in v.parts)
                {
                    if (part == null || part.Modules == null) { continue; }
                    for (int i = 0; i < part.Modules.Count; i++)
                    {
                        ModuleEngines engine = part.Modules[i] as ModuleEngines;
                        if (engine == null || known.Contains(engine) ||
                            engine.thrustTransforms == null || engine.thrustTransforms.Count == 0) { continue; }
                        Kind kind = Burns(engine, part.partInfo != null ? part.partInfo.name : null);
                        // Turbines with no kind are left out of known while VE cannot draw jets,
                        // so later passes look at them again. Every other engine is examined once.
                        if (kind == null && (engine.engineType == EngineType.Turbine && !Feed.KnowsJets))
                        {
                            continue;
                        }
                        known.Add(engine);
                        if (kind == null) { continue; }
                        int count = engine.thrustTransforms.Count;
                        for (int n = 0; n < count; n++)
                        {
                            Transform nozzle = engine.thrustTransforms[n];
                            if (nozzle == null || !nozzle.gameObject.activeInHierarchy) { continue; }
                            // Without a multiplier for it, each nozzle takes an equal share: four
                            // nozzles get .25 each.
                            float share = engine.thrustTransformMultipliers != null && n < engine.thrustTransformMultipliers.Count
                                ? engine.thrustTransformMultipliers[n] : 1f / count;
                            float guess = Keystone.Engines.Guess(engine, share);
                            // The Id is built from the part, module and nozzle indices, so the
                            // same nozzle gets the same Id on every pass and its noise stays
                            // steady. Integer overflow wraps and is harmless here.
                            int id = (((int)part.flightID * 31 + i) * 31 + n) + 0x2f1a;
                            plumes.Add(new Plume { Engine = engine, Part = part, Nozzle = nozzle, Kind = kind,
                                                   Share = share, Guess = guess, Radius = guess, Id = id });
                        }
                    }
                }
            }
            plumes.RemoveAll(delegate (Plume p)
            {
                // A plume whose engine, part or nozzle is gone, or whose vessel is no
                // longer loaded, is dropped, and the engine's own flame put back.
                if (p.Engine != null && p.Part != null && p.Nozzle != null && p.Part.vessel != null && p.Part.vessel.loaded)
                {
                    return false;
                }
                Show(p);
                // The engine is removed from known with its plume, so it is found again if it
                // comes back.
                if (p.Engine != null) { known.Remove(p.Engine); }
                return true;
            });
            // Unity's == reports destroyed objects as null, so engines that were destroyed are
            // removed from the set.
            known.RemoveWhere(delegate (ModuleEngines e) { return e == null; });
        }

        /// <summary>Turns off the part's own flame, per renderer: Waterfall renderers, and particle systems that are not
        /// under a transform named as smoke.</summary>
        private static void HideOthers(Plume p)
        {
            foreach (Renderer r in p.Part.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.forceRenderingOff) { continue; }
                Material m = r.sharedMaterial;
                bool flame = m != null && m.shader != null && m.shader.name.StartsWith("Waterfall", StringComparison.Ordinal);
                if (!flame && r is ParticleSystemRenderer)
                {
                    flame = true;
                    // Particle systems under anything named smoke, up to the part itself, are left
                    // alone, so smoke trails keep drawing.
                    for (Transform t = r.transform; t != null && t != p.Part.transform; t = t.parent)
                    {
                        if (t.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) { flame = false; break; }
                    }
                }
                if (!flame) { continue; }
                r.forceRenderingOff = true;
                p.Hidden.Add(r);
            }
        }

        /// <summary>How strongly a flame shows at this moment: building up as it lights, flickering when starved of fuel, and fading once cut.</summary>
        /// <param name="p">The plume: its kind, its times, and whether it is running now.</param>
        /// <param name="running">How hard the engine runs, from the game.</param>
        /// <param name="now">The time now.</param>
        /// <param name="tint">A tint to use instead of the kind's own, or -1.</param>
        /// <param name="flash">What the flame's brightness is multiplied by; one is the flame's own.</param>
        /// <returns>How strongly the flame shows now.</returns>
        private float Moment(Plume p, float running, float now, out int tint, out float flash)
        {
            tint = -1;
            flash = 1;
            // When the moments setting is explicitly off, the throttle is used as it is, with no
            // build-up, flicker or fade. A cut flame then vanishes at once.
            if (Fire.Moments != null && !Fire.Moments) { return running; }
            Keystone.Fuel fuel = p.Kind.Fuel;
            bool solid = fuel == Keystone.Fuel.Solid;
            bool jet = p.Kind == Afterburner;
            if (running > 0.02f)
            {
                // A flame lit a moment ago.
                float since = (now - p.LitAt) / Fire.Of(Fire.Takes, 1f);
                if (since < 2 && !jet)
                {
                    if (solid)
                    {
                        // Solid burns itself once lit: no chamber to build a pressure into first.
                        flash = 1f + .9f * Mathf.Exp(-since / .18f);
                    }
                    else
                    {
                        // The chamber fills first: a quarter at once, all of it by nine tenths of a second.
                        running *= Mathf.Lerp(.25f, 1, Mathf.SmoothStep(0, 1, since / .9f));
                        if (fuel == Keystone.Fuel.Kerosene && since < .45f && Feed.KnowsJets && Fire.Shown(Fire.Igniter))
                        {
                            // The igniter shows for the first moments, when VE can draw it.
                            tint = 10;
                            flash = 1.25f;
                        }
                    }
                }
                // A flame breaking up as its engine loses fuel, worst where little is coming in: each flame its own noise, so a
                // single engine flickers as one while a cluster keeps its own together.
                float met = p.Engine.propellantReqMet;
                // Starvation flicker starts below 98. Its weight reaches full at about 65, because
                // starved times 3 hits 1 there. At 90 the weight is about .25.
                if (met > 0 && met < 98 && !jet)
                {
                    float c = Mathf.PerlinNoise(now * 9f, p.Id * .017f);
                    float f = Mathf.PerlinNoise(now * 23f, p.Id * .031f + 5f);
                    float starved = 1f - met / 98f;
                    // The product of the two noises keeps a starved flame between .15 and 1 of its
                    // strength.
                    running *= Mathf.Lerp(1, .15f + .85f * c * f, Mathf.Clamp01(starved * 3f));
                }
                return running;
            }
            // A flame that has stopped: it fades out over a moment, a solid one longer and unevenly.
            float sinceCut = now - p.CutAt;
            float fade = (solid ? 1.5f : jet ? 0.2f : 0.35f) * Fire.Of(Fire.Takes, 1f);
            // A flame relit since its cut, or never cut at all, has CutAt before LitAt and shows
            // nothing here.
            if (p.CutAt < p.LitAt || sinceCut > fade || p.CutFrom <= .02f) { return 0; }
            float left = 1f - sinceCut / fade;
            if (solid)
            {
                // A solid flame fades by the square of what is left, times noise between .55 and
                // 1.
                return p.CutFrom * left * left * (.55f + .45f * Mathf.PerlinNoise(now * 7f, p.Id * .023f + 11f));
            }
            // The fade is cubic: halfway through it, the flame is at one eighth of CutFrom.
            return p.CutFrom * left * left * left;
        }

        /// <summary>Called when VE asks for the flames: finds the engines, sends each burning nozzle's flame, and lights the surroundings.</summary>
        private void Asked()
        {
            float now = Time.time;
            // An unset On counts as off.
            bool on = Fire.On != null && Fire.On;
            if (on && !Feed.Ready())
            {
                on = false;
                Report = "Volumetric Explosions cannot draw a volume here: the game's own flames are left.";
            }
            if (!on)
            {
                foreach (Plume p in plumes)
                {
                    if (p.Hidden.Count > 0) { Show(p); }
                }
                // The report is cleared only when the setting is off, so the not-ready message
                // stays.
                if (Fire.On != null && !Fire.On) { Report = ""; }
                Dark();
                return;
            }
            // Engines are searched for once per real second, not on every call, and the bells'
            // glow is tidied at the same pace.
            if (Time.realtimeSinceStartup > lookAt)
            {
                Find();
                lookAt = Time.realtimeSinceStartup + 1f;
                Glow.Tidy();
            }
            float glow = Fire.Glow;
            float longer = Fire.Long;
            float wider = Fire.Wide;
            float uneven = Fire.Of(Fire.Uneven, 1f);
            float wavers = Fire.Of(Fire.Wavers, .05f);
            // Changed means the jets' sway differs from the defaults of 1 and .05. jetsMine makes
            // the defaults get sent once more after a change is undone, so VE is set back.
            bool changed = Mathf.Abs(uneven - 1f) > .0001f || Mathf.Abs(wavers - .05f) > .00001f;
            if (!jetsFailed && (changed || jetsMine))
            {
                // Values are sent on any change, and again every 2 real seconds while they are
                // this one's.
                if (uneven != jetsUneven || wavers != jetsWavers || Time.realtimeSinceStartup > jetsAt)
                {
                    try { Feed.Jets(uneven, wavers); }
                    catch (Exception) { jetsFailed = true; }
                    jetsUneven = uneven;
                    jetsWavers = wavers;
                    jetsAt = Time.realtimeSinceStartup + 2f;
                    jetsMine = changed;
                }
            }
            if (Fire.Bells == null || Fire.Bells)
            {
                foreach (Plume p in plumes)
                {
                    if (p.Measured && p.Engine != null && p.Part != null && p.Nozzle != null)
                    {
                        Glow.Step(p.Engine, p.Part, p.Nozzle, p.Radius, p.Rim, Keystone.Engines.Running(p.Engine),
                                  Time.deltaTime * Fire.Of(Fire.BellHeat, 1f));
                    }
                }
            }
            int burning = 0;
            Merge();
            foreach (Plume p in plumes)
            {
                p.Burning = false;
                if (p.Engine == null || p.Part == null || p.Nozzle == null) { p.Running = 0; continue; }
                float running = Keystone.Engines.Running(p.Engine);
                Vessel vessel = p.Part.vessel;
                bool lit = running > 0.02f;
                if (lit && p.Shown <= 0.02f && now - p.CutAt > .6f)
                {
                    // Within 3 seconds of the level loading, an engine already running is dated
                    // far back, so Moment plays no ignition build-up for it. A restart within .6 s
                    // of a cut keeps the old LitAt and so does not replay the ignition either.
                    p.LitAt = Time.timeSinceLevelLoad < 3f ? -100f : now;
                }
                // The guard records a cut once per lit period. CutFrom holds the strength at the
                // cut, and the fade is scaled from it.
                if (!lit && p.Shown > 0.02f && p.CutAt < p.LitAt)
                {
                    p.CutAt = now;
                    p.CutFrom = p.Shown;
                }
                int tint;
                float flash;
                // Moment runs after LitAt and CutAt are updated but before Shown is, so it sees
                // this frame's times and last frame's strength.
                float shown = Moment(p, running, now, out tint, out flash);
                p.Running = running;
                // Shown keeps the plain throttle, not the shaped value, so the next frame's lit
                // and cut tests do not follow the flicker.
                p.Shown = lit ? running : 0;
                if (shown <= 0.02f || vessel == null || vessel.packed)
                {
                    // Hidden renderers stay off for .3 s after the flame was last drawn, so a
                    // short gap does not bring the game's flame back for a frame.
                    if (p.Hidden.Count > 0 && now - p.Seen > .3f) { Show(p); }
                    continue;
                }
                running = shown;
                if (Fire.Vacuum != null && !Fire.Vacuum &&
                    (vessel.mainBody == null || !vessel.mainBody.atmosphere || vessel.atmDensity < 0.0049))
                {
                    if (p.Hidden.Count > 0) { Show(p); }
                    continue;
                }
                if (!p.Measured)
                {
                    // Measured is set before the attempt, so a measurement that fails or throws is
                    // not tried again. The guess is kept, and a Rim of 0 starts the flame at the
                    // nozzle transform.
                    p.Measured = true;
                    try
                    {
                        if (!Keystone.Engines.Mouth(p.Part, p.Nozzle, p.Engine.thrustTransforms, p.Guess, ref p.Radius, ref p.Rim, false))
                        {
                            p.Radius = p.Guess;
                            p.Rim = 0;
                        }
                    }
                    catch (Exception)
                    {
                        p.Radius = p.Guess;
                        p.Rim = 0;
                    }
                }
                Kind kind = p.Kind;
                float width = p.Radius * wider * kind.Wide;
                Vector3 aim = p.Nozzle.forward;
                Vector3 at = p.Nozzle.position + aim * p.Rim;
                // Length comes from the joined radius, so a cluster gets the longer flame of its
                // total area, while each width stays its own nozzle's.
                float flame = kind == Afterburner ? 14f * p.Radius
                    : Keystone.Engines.Flame(kind.Fuel, p.Together > p.Radius ? p.Together : p.Radius);
                float least = Fire.Of(Fire.Least, .3f);
                // The floor keeps a throttled-down flame visible: with least .3 and running .25,
                // the length is .3 + .7 × .5, that is .65 of full.
                p.Length = flame * kind.Long * longer * (least + (1f - least) * Mathf.Sqrt(running));
                float bright = (Feed.KnowsFuels ? kind.Bright : kind.BrightWithoutFuels) * glow * (.3f + .7f * running) * flash;
                if (Feed.Flame(p.Id, at, aim, vessel.srf_velocity, width, p.Length, running, tint >= 0 ? tint : kind.Tint, bright, vessel.transform))
                {
                    burning++;
                    p.Seen = now;
                    p.Burning = true;
                    // Renderers are hidden again every 2 real seconds to catch those the part adds
                    // later. HideOthers skips renderers already off, so Hidden gets no duplicates
                    // from it.
                    if (Fire.Hide && Time.realtimeSinceStartup > p.HidAt)
                    {
                        HideOthers(p);
                        p.HidAt = Time.realtimeSinceStartup + 2f;
                    }
                    else if (!Fire.Hide && p.Hidden.Count > 0)
                    {
                        Show(p);
                    }
                }
                else if (p.Hidden.Count > 0 && now - p.Seen > .3f)
                {
                    Show(p);
                }
            }
            Report = burning > 0 ? burning + " flame" + (burning == 1 ? " is" : "s are") + " burning."
                   : plumes.Count > 0 ? "No engine is running." : "No rocket engine here.";
            Shine();
        }

        /// <summary>Lights the craft and the ground from the strongest groups of burning flames.</summary>
        private void Shine()
        {
            if (!Lights.Wanted || Lights.Others()) { Dark(); return; }
            groups.Clear();
            foreach (Plume p in plumes)
            {
                if (!p.Burning || p.Engine == null || p.Nozzle == null || p.Part == null || p.Part.vessel == null) { continue; }
                // Light power is thrust times the nozzle's share times the kind's Shines. Nozzles
                // under .5 give no light.
                float power = p.Engine.finalThrust * p.Share * p.Kind.Shines;
                if (power < .5f) { continue; }
                Vector3 aim = p.Nozzle.forward;
                Vector3 at = p.Nozzle.position + aim * p.Rim;
                Group near = null;
                foreach (Group g in groups)
                {
                    // A flame joins the first group on its vessel within 3 units, or within 2.5
                    // times their summed radii if that is more.
                    float reach = Mathf.Max(3f, 2.5f * (g.Radius + p.Radius));
                    if (g.Vessel == p.Part.vessel && (g.At - at).sqrMagnitude < reach * reach) { near = g; break; }
                }
                if (near == null)
                {
                    groups.Add(new Group { Vessel = p.Part.vessel, At = at, Along = aim, Power = power, Length = p.Length,
                                           Radius = p.Radius, Seed = (p.Id & 1023) * .37f, Tint = p.Kind.Light });
                }
                else
                {
                    // The group moves toward the new flame by its share of the power: with 100
                    // held and 50 added, it moves a third of the way.
                    float t = power / (near.Power + power);
                    near.At = Vector3.Lerp(near.At, at, t);
                    near.Along = Vector3.Lerp(near.Along, aim, t).normalized;
                    near.Tint = Color.Lerp(near.Tint, p.Kind.Light, t);
                    near.Length = Mathf.Max(near.Length, p.Length);
                    near.Radius = Mathf.Max(near.Radius, p.Radius);
                    near.Power += power;
                }
            }
            groups.Sort(delegate (Group a, Group b) { return b.Power.CompareTo(a.Power); });
            float glow = Fire.Glow * Fire.Of(Fire.LightBy, 1f);
            float now = Time.time;
            // Only the Lights.Most strongest groups get lamps. Lamp 2k is by the flame and 2k+1 is
            // on the ground, and lamps of groups that are missing are turned off.
            for (int k = 0; k < Lights.Most; k++)
            {
                if (k >= groups.Count)
                {
                    Lights.Off(2 * k);
                    Lights.Off(2 * k + 1);
                    continue;
                }
                Group g = groups[k];
                Vessel v = g.Vessel;
                // At half of sea-level pressure or more, the air term is 1. In vacuum it is .35.
                float air = .35f + .65f * Mathf.Clamp01((float)(v.staticPressurekPa / 101.325) * 2f);
                // Strength grows with the square root of power: 200 gives .55 × 2, that is 1.1,
                // before glow, air and gain.
                float strength = .55f * Mathf.Sqrt(g.Power / 50f) * glow * air * Gain(v);
                float flicker = 1f + .08f * (Mathf.PerlinNoise(now * 9f, g.Seed) - .5f);
                // Only the strongest group's flame lamp is forced per pixel. Intensity is capped
                // at 8.
                Lights.Set(2 * k, g.At + g.Along * (1f + .08f * g.Length), g.Tint, Mathf.Min(8f, strength * flicker),
                           Mathf.Max(25f, 1.6f * g.Length + 10f), k == 0);
                float reachDown = 1.15f * g.Length;
                RaycastHit hit;
                // The ground lamp is only tried below 25000, against layer 15, within 1.15 flame
                // lengths along the flame.
                if (v.altitude < 25000 && Physics.Raycast(g.At, g.Along, out hit, reachDown, 1 << 15, QueryTriggerInteraction.Ignore))
                {
                    // With the ground halfway along that reach, close is the square root of .5,
                    // about .71.
                    float close = Mathf.Sqrt(Mathf.Clamp01(1f - hit.distance / reachDown));
                    float shimmer = 1f + .16f * (Mathf.PerlinNoise(now * 6f, g.Seed + 11.3f) - .5f);
                    Lights.Set(2 * k + 1, hit.point + hit.normal * Mathf.Max(2f, 1.5f * g.Radius), g.Tint,
                               Mathf.Min(8f, 1.1f * strength * close * shimmer), Mathf.Max(20f, .9f * g.Length + 12f), false);
                }
                else
                {
                    Lights.Off(2 * k + 1);
                }
            }
        }

        /// <summary>Puts all the lamps out.</summary>
        private void Dark()
        {
            // Two lamps for each of Lights.Most groups.
            for (int k = 0; k < 2 * Lights.Most; k++) { Lights.Off(k); }
        }

        /// <summary>How much a flame's light stands out: more in the dark or under cloud shadow, less in daylight.</summary>
        private static float Gain(Vessel v)
        {
            CelestialBody body = v.mainBody;
            if (body == null || Planetarium.fetch == null || Planetarium.fetch.Sun == null) { return 1f; }
            Vector3d up = (v.CoMD - body.position).normalized;
            Vector3d toSun = (Planetarium.fetch.Sun.position - v.CoMD).normalized;
            // The sun at the horizon gives .25, and about 11 degrees above it gives 1. Out of the
            // atmosphere, day is fixed at .7.
            float day = body.atmosphere && v.altitude < body.atmosphereDepth
                ? Mathf.Clamp01((float)Vector3d.Dot(up, toSun) * 4f + .25f) : .7f;
            Vector4 shadowSun = Shader.GetGlobalVector(weatherSun);
            Vector4 shadowFade = Shader.GetGlobalVector(weatherFade);
            // The cloud term applies only when w is above one half.
            if (shadowSun.w > .5f) { day *= Mathf.Clamp01(shadowFade.x); }
            // Full day, from .625 up, gives 1, and night gives 2.5. A day of .25 gives 1.9.
            return Mathf.Lerp(2.5f, 1f, Mathf.Clamp01(day * 1.6f));
        }

        /// <summary>Four point lamps, two per lit group: one by the flame and one where the flame meets the ground.</summary>
        private static class Lights
        {
            /// <summary>How many flame groups get lamps.</summary>
            public const int Most = 2;
            private static readonly Light[] lamps = new Light[2 * Most];
            private static bool looked;
            private static bool others;

            /// <summary>Whether a flame is to light the flight at all this moment.</summary>
            public static bool Wanted
            {
                get { return Fire.On != null && Fire.On && Fire.Lighting != null && Fire.Lighting; }
            }

            /// <summary>Whether another installed mod already lights the surroundings from engines; looked for once.</summary>
            public static bool Others()
            {
                // The result is kept after the first look, so assemblies are not scanned again
                // each frame.
                if (looked) { return others; }
                looked = true;
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    if (a.name == null) { continue; }
                    if (a.name.Equals("NaturalLight", StringComparison.OrdinalIgnoreCase) ||
                        a.name.Equals("EngineLight", StringComparison.OrdinalIgnoreCase)) { others = true; }
                }
                if (others)
                {
                    Fire.Log("the flames' light on the craft and the ground is left to " +
                             (Has("NaturalLight") ? "Natural Light" : "the Engine Lighting mod") + ", which is installed");
                }
                return others;
            }

            private static bool Has(string name)
            {
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    if (a.name != null && a.name.Equals(name, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
                return false;
            }

            /// <summary>Sets one lamp: where, its colour, how strong and how far, and whether it is drawn per pixel.</summary>
            public static void Set(int k, Vector3 at, Color tint, float intensity, float range, bool costly)
            {
                // A very dim lamp is turned off rather than drawn.
                if (intensity < .03f) { Off(k); return; }
                Light L = lamps[k];
                if (L == null)
                {
                    GameObject go = new GameObject("Engine Flames light " + k.ToString(CultureInfo.InvariantCulture));
                    L = lamps[k] = go.AddComponent<Light>();
                    L.type = LightType.Point;
                    L.shadows = LightShadows.None;
                    // Lamps never light layers 16 and 20.
                    L.cullingMask = ~(1 << 16 | 1 << 20);
                }
                L.renderMode = costly ? LightRenderMode.ForcePixel : LightRenderMode.Auto;
                L.transform.position = at;
                L.color = tint;
                L.intensity = intensity;
                L.range = range;
                if (!L.enabled) { L.enabled = true; }
            }

            /// <summary>Puts one lamp out.</summary>
            /// <param name="k">The lamp.</param>
            public static void Off(int k)
            {
                if (lamps[k] != null && lamps[k].enabled) { lamps[k].enabled = false; }
            }

            /// <summary>Takes the lights away.</summary>
            public static void Gone()
            {
                for (int i = 0; i < lamps.Length; i++)
                {
                    if (lamps[i] != null) { UnityEngine.Object.Destroy(lamps[i].gameObject); lamps[i] = null; }
                }
            }
        }

        /// <summary>Burning flames close together on one vessel, lit as one.</summary>
        private sealed class Group
        {
            public Vessel Vessel;
            public Vector3 At;
            public Vector3 Along;
            public float Power;
            public float Length;
            public float Radius;
            public float Seed;
            public Color Tint;
        }

        /// <summary>One rocket nozzle: the engine that owns it, the share of that engine's thrust it carries, and what came of looking.</summary>
        private sealed class Plume
        {
            public ModuleEngines Engine;
            public Part Part;
            public Transform Nozzle;
            public Kind Kind;
            public int Id;
            public float Guess;
            public float Radius;
            public float Rim;
            public float Share;
            public float Length;
            public float Running;
            public float HidAt;
            public float Together;
            public bool Measured;
            public bool Burning;
            public float CutFrom;
            public float Shown;
            public float Seen = -100;
            public float LitAt = -100;
            public float CutAt = -200;
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        private readonly HashSet<ModuleEngines> known = new HashSet<ModuleEngines>();
    }
}
