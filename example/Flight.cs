using System.Collections.Generic;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// A flight built on the stand-ins as the game builds one: a planet with air, a sun, a flight camera,
    /// launch-pad ground on layer 15, and a vessel standing on it, to which parts are added.
    /// </summary>
    public sealed class Flight
    {
        public readonly Vessel Vessel;
        public readonly CelestialBody Planet;
        public readonly Camera Eye;
        public readonly List<Renderer> Flames = new List<Renderer>(), Jets = new List<Renderer>();
        private uint parts;

        public Flight()
        {
            Planet = new GameObject("planet").AddComponent<CelestialBody>();
            Planet.atmosphere = true;
            Planet.atmosphereDepth = 70000;
            Planet.position = new Vector3d(0, -600000, 0);
            // The sun high in the sky, its light falling down and aside.
            GameObject star = new GameObject("sun");
            CelestialBody sunBody = star.AddComponent<CelestialBody>();
            sunBody.position = new Vector3d(1e10, 1e10, 0);
            star.AddComponent<Planetarium>().Sun = sunBody;
            Light sunlight = star.AddComponent<Light>();
            sunlight.transform.forward = new Vector3(-1f, -1f, 0f);
            star.AddComponent<Sun>().sunLight = sunlight;
            GameObject eye = new GameObject("flight camera");
            Eye = eye.AddComponent<Camera>();
            eye.transform.position = new Vector3(30f, 12f, 0f);
            eye.transform.forward = new Vector3(-1f, -0.2f, 0f);
            eye.AddComponent<FlightCamera>().cameras = new[] { Eye };
            GameObject pad = new GameObject("launch pad") { layer = 15 };
            pad.AddComponent<BoxCollider>().size = new Vector3(200f, 2f, 200f);
            pad.transform.position = new Vector3(0f, -1f, 0f);

            Vessel = new GameObject("vessel").AddComponent<Vessel>();
            Vessel.mainBody = Planet;
            Vessel.CoMD = new Vector3d(0, 8, 0);
            Vessel.altitude = 70;
            Vessel.atmDensity = 1.2;
            Vessel.staticPressurekPa = 101.3;
            FlightGlobals.VesselsLoaded.Add(Vessel);
            FlightGlobals.ActiveVessel = Vessel;
            FlightGlobals.ready = true;
        }

        /// <summary>An engine part at that height: a nozzle aimed down at each offset, with a bell mesh
        /// of that half-size whose material has an emissive colour, and beside it the game's own particle
        /// flame and a smoke one. The curve's Isp is in vacuum and at sea level.</summary>
        public ModuleEngines Engine(string name, float height, float thrust, float bell, float vacuumIsp, float seaIsp,
            Vector3[] nozzles, params string[] propellants)
        {
            Part part = AddPart(name, height);
            ModuleEngines engine = part.gameObject.AddComponent<ModuleEngines>();
            part.Modules.Add(engine);
            engine.maxThrust = thrust;
            engine.atmosphereCurve.Add(0f, vacuumIsp);
            engine.atmosphereCurve.Add(1f, seaIsp);
            foreach (string p in propellants) engine.propellants.Add(new Propellant { name = p });
            foreach (Vector3 offset in nozzles)
            {
                Transform nozzle = Child(part.transform, "thrustTransform", offset);
                nozzle.forward = new Vector3(0f, -1f, 0f);
                engine.thrustTransforms.Add(nozzle);
                Transform shape = Child(part.transform, "bell", offset + new Vector3(0f, -0.8f * bell, 0f));
                shape.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(bell);
                Material metal = new Material(Shader.Find("KSP/Emissive/Diffuse"));
                metal.SetColor("_EmissiveColor", new Color(0.02f, 0.02f, 0.02f));
                shape.gameObject.AddComponent<MeshRenderer>().sharedMaterial = metal;
                Flames.Add(Particles(Child(nozzle, "flame", Vector3.zero)));
                Particles(Child(nozzle, "smoke", Vector3.zero));
            }
            return engine;
        }

        /// <summary>An RCS block at that height with four thrusters aimed out sideways, each with the game's
        /// particle jet.</summary>
        public ModuleRCS Rcs(string name, float height)
        {
            Part part = AddPart(name, height);
            ModuleRCS rcs = part.gameObject.AddComponent<ModuleRCS>();
            part.Modules.Add(rcs);
            rcs.useZaxis = true;
            rcs.propellants.Add(new Propellant { name = "MonoPropellant" });
            Vector3[] aims = { new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f) };
            foreach (Vector3 aim in aims)
            {
                Transform t = Child(part.transform, "RCSthruster", aim * 0.5f);
                t.forward = aim;
                rcs.thrusterTransforms.Add(t);
                Jets.Add(Particles(Child(t, "jet", Vector3.zero)));
            }
            rcs.thrustForces = new float[aims.Length];
            return rcs;
        }

        /// <summary>Sets an engine as the game does when the throttle moves: lit while above nothing.</summary>
        public static void Throttle(ModuleEngines engine, float throttle)
        {
            engine.EngineIgnited = throttle > 0f;
            engine.currentThrottle = throttle;
            engine.finalThrust = engine.maxThrust * throttle;
        }

        /// <summary>Fires every thruster of the block at full power, or none.</summary>
        public static void Fire(ModuleRCS rcs, bool firing)
        {
            for (int k = 0; k < rcs.thrustForces.Length; k++) rcs.thrustForces[k] = firing ? rcs.thrusterPower : 0f;
        }

        /// <summary>How many of these renderers of the game's are hidden.</summary>
        public static int Hidden(List<Renderer> renderers)
        {
            return renderers.FindAll(r => r.forceRenderingOff).Count;
        }

        /// <summary>The material of an engine's first bell.</summary>
        public static Material Bell(ModuleEngines engine)
        {
            return engine.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial;
        }

        /// <summary>The plug-in's lamps that are lit.</summary>
        public static List<Light> Lamps()
        {
            return new List<Light>(Object.FindObjectsOfType<Light>()).FindAll(l => l.enabled && l.name.StartsWith("Engine Flames light "));
        }

        /// <summary>The colour of each quad of the RCS puffs' mesh that stands somewhere, while it is shown.</summary>
        public static List<Color32> Puffs()
        {
            List<Color32> quads = new List<Color32>();
            foreach (MeshFilter f in Object.FindObjectsOfType<MeshFilter>())
            {
                if (f.name != "Engine Flames RCS puffs") continue;
                Vector3[] v = f.sharedMesh.vertices;
                for (int q = 0; q < v.Length; q += 4)
                    if (v[q].sqrMagnitude + v[q + 1].sqrMagnitude + v[q + 2].sqrMagnitude > 0f) quads.Add(f.sharedMesh.colors32[q]);
            }
            return quads;
        }

        private Part AddPart(string name, float height)
        {
            GameObject go = new GameObject(name);
            go.transform.parent = Vessel.transform;
            go.transform.position = new Vector3(0f, height, 0f);
            Part part = go.AddComponent<Part>();
            part.partInfo = new AvailablePart { name = name };
            part.flightID = ++parts;
            part.vessel = Vessel;
            Vessel.parts.Add(part);
            return part;
        }

        private static Transform Child(Transform parent, string name, Vector3 offset)
        {
            Transform t = new GameObject(name).transform;
            t.parent = parent;
            t.position = parent.position + offset;
            return t;
        }

        private static Renderer Particles(Transform at)
        {
            at.gameObject.AddComponent<ParticleSystem>();
            return at.gameObject.AddComponent<ParticleSystemRenderer>();
        }

        private static Mesh Box(float half)
        {
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? -half : half, (i & 2) == 0 ? -half : half, (i & 4) == 0 ? -half : half);
            return new Mesh { name = "bell", vertices = corners };
        }
    }
}
