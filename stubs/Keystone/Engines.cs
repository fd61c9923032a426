// A small working replacement for the engine-measuring library (not the library itself): what an engine
// burns, how wide its nozzle is and how long its flame, and how hard it runs.
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    public enum Fuel { Kerosene, Hydrogen, Methane, Clean, Solid, Mono, Heated, Unknown }

    public static class Engines
    {
        // Propellants that keep in the tanks for years, burnt together on contact.
        private static readonly string[] keeps = { "Aerozine50", "UDMH", "MMH", "NTO", "MON3", "IRFNA-III" };

        // Whether engines are to be measured ahead of their first flame. Here Mouth measures at once when
        // asked, so there is nothing to do ahead.
        public static bool MeasureAhead;

        // The fuel, from the propellants the engine names. An air-breathing engine, or one whose propellants
        // say nothing known, burns Unknown; so does an engine without propellants, whatever its part.
        public static Fuel Burns(ModuleEngines engine, string partName)
        {
            HashSet<string> names = new HashSet<string>();
            if (engine != null && engine.propellants != null)
                foreach (Propellant p in engine.propellants) if (p != null && p.name != null) names.Add(p.name);
            if (names.Contains("IntakeAir") || names.Contains("IntakeAtm")) return Fuel.Unknown;
            if (names.Contains("LqdHydrogen")) return Fuel.Hydrogen;
            if (names.Contains("LqdMethane")) return Fuel.Methane;
            if (names.Contains("SolidFuel")) return Fuel.Solid;
            if (names.Contains("LiquidFuel")) return names.Contains("Oxidizer") ? Fuel.Kerosene : Fuel.Heated;
            foreach (string k in keeps) if (names.Contains(k)) return Fuel.Clean;
            if (names.Count == 1 && names.Contains("MonoPropellant")) return Fuel.Mono;
            return Fuel.Unknown;
        }

        // A nozzle's radius from its thrust: the exit area grows with thrust, so the radius with its root.
        // 200 kN gives about half a metre.
        public static float Guess(ModuleEngines engine, float share)
        {
            float thrust = engine != null ? engine.maxThrust * share : 0f;
            return Mathf.Max(0.05f, 0.035f * Mathf.Sqrt(Mathf.Max(0f, thrust)));
        }

        // Measures the mouth from the part's meshes around the nozzle's axis: of the meshes centred on it,
        // behind or about the nozzle, of a size near the guess and nearer this nozzle than any other, the
        // one reaching furthest along the thrust is the bell. Its half-width across the axis is the radius, and
        // its front, how far ahead of the nozzle, the rim. Where none fits, both are left and it is false.
        public static bool Mouth(Part part, Transform nozzle, List<Transform> nozzles, float guess,
            ref float radius, ref float rim, bool say)
        {
            if (part == null || nozzle == null) return false;
            Vector3 axis = nozzle.forward, from = nozzle.position;
            float wide = Mathf.Max(guess, 0.05f), front = 0f, across = 0f;
            bool found = false;
            foreach (MeshRenderer r in part.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (r == null || !r.enabled) continue;
                Bounds box = r.bounds;
                float off = Off(box.center, from, axis), along = Vector3.Dot(box.center - from, axis);
                Vector3 e = box.extents;
                float reach = Mathf.Abs(axis.x) * e.x + Mathf.Abs(axis.y) * e.y + Mathf.Abs(axis.z) * e.z;
                float half = Mathf.Sqrt(Mathf.Max(0f, e.sqrMagnitude - reach * reach) / 2f);
                if (off > 0.5f * half || along > wide || along < -3f * Mathf.Max(wide, half) ||
                    half < 0.25f * wide || half > 4f * wide || Nearer(box.center, nozzle, nozzles, off)) continue;
                if (found && along + reach <= front) continue;
                found = true;
                front = along + reach;
                across = half;
            }
            if (!found) return false;
            radius = across;
            rim = front;
            if (say) Kit.Log("Keystone", part.name + ": a mouth of radius " + radius.ToString("F2") + ", its rim " + rim.ToString("F2") + " ahead of the nozzle");
            return true;
        }

        private static float Off(Vector3 point, Vector3 from, Vector3 axis)
        {
            Vector3 to = point - from;
            return (to - axis * Vector3.Dot(to, axis)).magnitude;
        }

        private static bool Nearer(Vector3 point, Transform nozzle, List<Transform> nozzles, float off)
        {
            if (nozzles == null) return false;
            foreach (Transform n in nozzles)
                if (n != null && n != nozzle && Off(point, n.position, n.forward) < off) return true;
            return false;
        }

        // The flame's length at full throttle: so many nozzle radii, by how the fuel burns. Hydrogen burns
        // short and clear; a solid motor's smoke-laden flame runs longest.
        public static float Flame(Fuel fuel, float radius)
        {
            float radii;
            switch (fuel)
            {
                case Fuel.Kerosene: radii = 14f; break;
                case Fuel.Hydrogen: radii = 9f; break;
                case Fuel.Methane: radii = 12f; break;
                case Fuel.Clean: radii = 10f; break;
                case Fuel.Solid: radii = 16f; break;
                case Fuel.Mono: radii = 5f; break;
                case Fuel.Heated: radii = 11f; break;
                default: radii = 10f; break;
            }
            return radii * Mathf.Max(radius, 0f);
        }

        // How hard the engine runs, 0 to 1: its throttle while lit, nothing when unlit or flamed out.
        public static float Running(ModuleEngines engine)
        {
            if (engine == null || !engine.EngineIgnited || engine.flameout) return 0f;
            return Mathf.Clamp01(engine.currentThrottle);
        }
    }
}
