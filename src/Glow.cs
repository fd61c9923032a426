using System.Collections.Generic;
using UnityEngine;

namespace EngineFlames
{
    /// <summary>
    /// The heat that makes it visible: the bell of each vacuum engine reddens while it burns and cools afterwards, so a long burn
    /// glows for a while after and a short one hardly at all.
    /// </summary>
    internal static class Glow
    {
        /// <summary>Per engine bell: the materials taken (found once) with the colour each had before any of
        /// this wrote, the temperature, and the last frame built for.</summary>
        private sealed class Bell
        {
            public ModuleEngines Engine;
            public Part Part;
            public bool Found, Cooled;
            public readonly List<Material> Materials = new List<Material>();
            public readonly List<Color> Was = new List<Color>();
            public float Kelvin = 290f;
            public int Frame = -1;
        }

        private static readonly Dictionary<ModuleEngines, Bell> bells = new Dictionary<ModuleEngines, Bell>();
        private static readonly List<ModuleEngines> gone = new List<ModuleEngines>();
        private static readonly int emissive = Shader.PropertyToID("_EmissiveColor");

        /// <summary>A vacuum bell is one whose curve is much higher in vacuum than at sea level.</summary>
        private static bool ForVacuum(ModuleEngines e)
        {
            if (e == null || e.atmosphereCurve == null || e.engineType == EngineType.Turbine) return false;
            float vacuum = e.atmosphereCurve.Evaluate(0f), sea = e.atmosphereCurve.Evaluate(1f);
            // The curve is read at 0 and 1. It counts when the value at 0 is over 1 and more than
            // 1.33 times the value at 1: 345 and 80 gives 4.3 and counts, 300 and 280 does not.
            return vacuum > 1f && sea > 0f && vacuum / sea > 1.33f;
        }

        /// <summary>Warms towards the bell's own glow while it burns and cools once the fire is gone. The bell's
        /// materials are found once, the first time.</summary>
        public static void Step(ModuleEngines engine, Part part, UnityEngine.Transform nozzle,
            float radius, float rim, float running, float dt)
        {
            if (engine == null || part == null || nozzle == null || dt <= 0f) return;
            Bell b;
            if (!bells.TryGetValue(engine, out b))
            {
                // Decided once per engine. A non-vacuum engine keeps its entry only as a marker
                // that returns at once.
                b = new Bell { Engine = engine, Part = part, Cooled = !ForVacuum(engine) };
                bells[engine] = b;
            }
            // Only the first call in a frame advances the temperature, and only the first call
            // ever picks the meshes, using that call's nozzle, radius and rim.
            if (b.Cooled || b.Frame == Time.frameCount) return;
            b.Frame = Time.frameCount;
            if (!b.Found)
            {
                // Set before searching, so a bell where nothing matched is never searched again
                // and returns at the next check from then on.
                b.Found = true;
                Find(b, nozzle, radius, rim);
            }
            if (b.Materials.Count == 0) return;
            // Full running aims at 1450 K, half at about 1055 K, none at 290 K. Body stays black
            // below 780 K, which needs running of about 0.24 or more.
            float goal = 290f + 1160f * Mathf.Pow(Mathf.Clamp01(running), 0.6f);
            // Heats with a 4 s time constant: a 0.02 s frame closes about 0.5% of the gap.
            if (goal > b.Kelvin) b.Kelvin += (goal - b.Kelvin) * (1f - Mathf.Exp(-dt / 4f));
            else
            {
                float glow = b.Kelvin / 1450f;
                // Cools at 240 K/s times (K/1450)^4: 240 K/s at 1450 K but only 15 K/s at 725 K,
                // so the last of the glow lingers. The Max stops it dropping below the goal.
                b.Kelvin = Mathf.Max(goal, b.Kelvin - dt * 240f * glow * glow * glow * glow);
            }
            Color colour = Body(b.Kelvin);
            for (int i = 0; i < b.Materials.Count; i++)
                if (b.Materials[i] != null) b.Materials[i].SetColor(emissive, b.Was[i] + colour);
        }

        /// <summary>Gone: hands every material its colour back and forgets every bell.</summary>
        public static void Gone()
        {
            foreach (Bell b in bells.Values)
                for (int i = 0; i < b.Materials.Count; i++)
                    if (b.Materials[i] != null) b.Materials[i].SetColor(emissive, b.Was[i]);
            bells.Clear();
        }

        /// <summary>The glow colour for a temperature: black below 780 kelvin, brighter and yellower above.</summary>
        private static Color Body(float k)
        {
            if (k < 780f) return Color.black;
            // At 1450 K this gives about (0.95, 0.43, 0.14). Green reaches full at 1600 K and
            // brightness at 1500 K.
            float a = Mathf.Clamp01((k - 780f) / 820f), b = Mathf.Clamp01((k - 780f) / 720f);
            b = b * b * (0.4f + 0.6f * b) * 1.15f;
            return new Color(1f, Mathf.Lerp(0.06f, 0.62f, a * a), Mathf.Lerp(0f, 0.26f, a * a * a)) * b;
        }

        /// <summary>Every enabled mesh renderer on the engine part that sits on its axis within a few radii behind the
        /// mouth and is neither much larger nor much smaller than the bell.</summary>
        private static void Find(Bell b, Transform nozzle, float radius, float rim)
        {
            Vector3 axis = nozzle.forward, mouth = nozzle.position + axis * rim;
            float wide = Mathf.Max(radius, 0.05f);
            int seen = 0;
            foreach (Renderer r in b.Part.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !(r is MeshRenderer) || !r.enabled) continue;
                seen++;
                Bounds box = r.bounds;
                Vector3 to = box.center - mouth;
                float along = Vector3.Dot(to, axis);
                float off = (to - axis * along).magnitude;
                float size = Mathf.Max(box.extents.x, Mathf.Max(box.extents.y, box.extents.z));
                // For a radius of 1: centre within 0.35 of the axis, between 2.6 behind and 0.3
                // ahead of the mouth, with its largest half-extent between 0.25 and 1.9.
                if (off > 0.35f * wide || along > 0.3f * wide || along < -2.6f * wide || size > 1.9f * wide || size < 0.25f * wide) continue;
                // Reading material gives this renderer its own copy, so the tint does not reach
                // other parts that share the material.
                Material m = r.material;
                if (m == null || !m.HasProperty(emissive)) continue;
                b.Materials.Add(m);
                // Was stays index for index with Materials.
                b.Was.Add(m.GetColor(emissive));
            }
            Said = b.Part.partInfo.name + ": " + b.Materials.Count + " of its " + seen + " meshes taken for its bell";
        }

        /// <summary>Drops destroyed engines from the table.</summary>
        public static void Tidy()
        {
            gone.Clear();
            foreach (KeyValuePair<ModuleEngines, Bell> k in bells)
                if (k.Key == null || k.Value.Part == null) gone.Add(k.Key);
            foreach (ModuleEngines e in gone) bells.Remove(e);
        }

        /// <summary>Shown in the window: what the last Find found.</summary>
        public static string Said = "";
    }
}
