/*
 * Draws every firing RCS thruster on the loaded vessels as additive quads in one shared mesh, and
 * can hide the stock particle and Waterfall effects of those parts. Each LateUpdate rescans parts
 * at most once a second, updates every thruster's fade and onset flash from its module, and
 * collects the visible ones into a fixed jet buffer. The camera pre-cull hook then turns that
 * buffer into world-space geometry for the first flight camera of the frame. The material, texture
 * and mesh are made lazily on first use and destroyed with the component, which also restores
 * every hidden renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EngineFlames
{
    /// <summary>
    /// The RCS jets: each firing thruster is drawn as two quads in one mesh, built once per frame in front of the
    /// flight cameras, lit by the sun and by the air, and faded out rather than cut off when a thruster stops.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Puffs : MonoBehaviour
    {
        private static Puffs running;

        /// <summary>
        /// Per-part record; the three arrays are indexed by thruster number and keep state between
        /// frames, while Hidden holds the renderers Find forced off, for Unhide to restore.
        /// </summary>
        private sealed class Thrusters
        {
            public Part Part;
            public ModuleRCS Rcs;
            public bool Burns;
            /// <summary>
            /// Base jet length, 2·sqrt(max(0.2, thrusterPower)): power 1 gives 2, power 4 gives 4.
            /// </summary>
            public float Long;
            public float[] Shown;
            public float[] Flash;
            public bool[] Firing;
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        private readonly List<Thrusters> all = new List<Thrusters>();
        /// <summary>
        /// Snapshot of one visible thruster taken in LateUpdate and read by Build later in the same
        /// frame.
        /// </summary>
        private struct Jet { public Thrusters Of; public int K; public float Strength, Shown, Air; public bool Lit; }
        private readonly Jet[] jets = new Jet[Most];
        private int jetCount, drawn;

        /// <summary>
        /// Most caps the jets per frame; each jet uses 8 vertices (two quads), so the vertex arrays
        /// hold 768 entries.
        /// </summary>
        private const int Most = 96, Layer = 1;
        /// <summary>
        /// Starts far in the past so the first LateUpdate scans at once.
        /// </summary>
        private float lookedAt = -10f;
        /// <summary>
        /// Jets built last time, so Build can blank the vertices it no longer uses.
        /// </summary>
        private int usedWas;
        private Mesh mesh;
        private Material ink;
        private Texture2D picture;
        private GameObject shown;
        private Vector3[] spots = new Vector3[Most * 8];
        private Color32[] tints = new Color32[Most * 8];
        private int builtFrame = -1;

        private void Awake()
        {
            running = this;
            // The hook is static and must be removed in OnDestroy, or it keeps calling into a
            // destroyed component.
            Camera.onPreCull += BeforeDrawing;
        }

        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeDrawing;
            if (running == this) running = null;
            foreach (Thrusters t in all) Unhide(t);
            if (shown != null) Destroy(shown);
            if (mesh != null) Destroy(mesh);
            if (ink != null) Destroy(ink);
            if (picture != null) Destroy(picture);
        }

        /// <summary>Back to the stock effects that were hidden.</summary>
        private static void Unhide(Thrusters t)
        {
            foreach (Renderer r in t.Hidden)
            {
                if (r != null)
                {
                    ParticleSystem ps = r.GetComponent<ParticleSystem>();
                    // Drops particles that built up while the renderer was off, so they do not pop
                    // in all at once.
                    if (ps != null) ps.Clear(false);
                    r.forceRenderingOff = false;
                }
            }
            t.Hidden.Clear();
        }

        /// <summary>Each frame: which thrusters are firing, how hard, and whether they are in sunlight - read off
        /// the modules. The mesh is built in front of the cameras that actually draw.</summary>
        private void LateUpdate()
        {
            // Without all of these, every hidden effect is restored, the records are dropped and
            // the mesh object is switched off.
            bool wanted = Fire.On != null && Fire.On && Fire.Rcs != null && Fire.Rcs && Fire.FlightReady
                && Sun.Instance != null && Sun.Instance.sunLight != null;
            if (!wanted)
            {
                if (all.Count > 0)
                {
                    foreach (Thrusters t in all) Unhide(t);
                    all.Clear();
                }
                jetCount = 0;
                if (shown != null && shown.activeSelf) shown.SetActive(false);
                Report = "";
                return;
            }
            // Unscaled time, so rescans continue while the game is paused.
            if (Time.unscaledTime - lookedAt > 1f) { lookedAt = Time.unscaledTime; Find(); }
            if (ink == null) Make();
            // Make leaves ink null when no shader is found, so nothing is drawn and creation is
            // retried each frame.
            if (ink == null) return;

            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            int n = 0;
            for (int j = 0; j < all.Count; j++)
            {
                Thrusters a = all[j];
                if (a.Part == null || a.Rcs == null || a.Rcs.thrusterTransforms == null || a.Rcs.thrustForces == null) continue;
                Vessel v = a.Part.vessel;
                bool lit = v != null && v.directSunlight;
                // Density relative to 1.225, standard sea-level air, clamped to 0..1: a density of
                // 0.6125 gives 0.5.
                float air = v != null ? Mathf.Clamp01((float)(v.atmDensity / 1.225)) : 0f;
                // The smaller of the two lengths keeps k valid in both lists.
                int count = Mathf.Min(a.Rcs.thrusterTransforms.Count, a.Rcs.thrustForces.Length);
                // A changed thruster count reallocates the arrays, which resets fade and flash.
                if (a.Shown == null || a.Shown.Length != count) { a.Shown = new float[count]; a.Flash = new float[count]; a.Firing = new bool[count]; }
                for (int k = 0; k < count; k++)
                {
                    // Share of full power, e.g. force 0.5 at power 1 gives 0.5; zero power means
                    // not firing.
                    float frac = a.Rcs.thrusterPower > 0f ? Mathf.Clamp01(a.Rcs.thrustForces[k] / a.Rcs.thrusterPower) : 0f;
                    bool firing = frac > 1e-3f && a.Rcs.isEnabled && a.Rcs.rcsEnabled;
                    // Only the frame a thruster starts firing sets the flash, which then falls
                    // linearly to zero over 0.15 s (about 9 frames at 60 fps).
                    if (firing && !a.Firing[k]) a.Flash[k] = 1f;
                    a.Firing[k] = firing;
                    a.Flash[k] = Mathf.Max(0f, a.Flash[k] - dt / 0.15f);
                    // While firing, the value jumps up to frac and holds its peak; after it stops,
                    // it decays with a 0.04 s time constant, to about 8% after 0.1 s.
                    a.Shown[k] = firing ? Mathf.Max(frac, a.Shown[k]) : a.Shown[k] * Mathf.Exp(-dt / 0.04f);
                    // The flash boosts onset up to fourfold: Shown 1 with Flash 1 gives 4.
                    float strength = a.Shown[k] * (1f + 3f * a.Flash[k]);
                    // The fade state above is updated even for jets skipped here, so a jet dropped
                    // for the cap still fades correctly.
                    if (strength < 1e-2f || n >= Most) continue;
                    Transform tr = a.Rcs.thrusterTransforms[k];
                    if (tr == null || !tr.gameObject.activeInHierarchy) continue;
                    jets[n++] = new Jet { Of = a, K = k, Strength = strength, Shown = a.Shown[k], Air = air, Lit = lit };
                }
            }
            jetCount = n;
            // The object is active only when there are jets, which is also what BeforeDrawing
            // checks.
            if (shown.activeSelf != n > 0) shown.SetActive(n > 0);
            if (n == 0) drawn = 0;
            Report = "";
        }

        /// <summary>In front of every flight camera that draws, once per frame: the build happens here and nowhere else.</summary>
        private void BeforeDrawing(Camera c)
        {
            // Builds at most once per frame, for the first flight camera that culls; later flight
            // cameras that frame draw geometry faced to that one.
            if (builtFrame == Time.frameCount || shown == null || !shown.activeSelf || jetCount == 0) return;
            FlightCamera cam = FlightCamera.fetch;
            if (cam == null || cam.cameras == null) return;
            bool ours = false;
            for (int i = 0; i < cam.cameras.Length; i++) if (cam.cameras[i] == c) { ours = true; break; }
            // Cameras outside FlightCamera return without claiming the frame.
            if (!ours) return;
            builtFrame = Time.frameCount;
            Build(c);
        }

        /// <summary>The quads: one along the jet, facing the eye, and one glow near the nozzle that grows with the air.</summary>
        private void Build(Camera eye)
        {
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            if (sun == null) return;
            Color star = sun.color * sun.intensity;
            // The direction pointing back towards the sun.
            Vector3 fromIt = -sun.transform.forward;
            Vector3 eyePos = eye.transform.position, up = eye.transform.up;
            int n = 0;
            for (int i = 0; i < jetCount; i++)
            {
                Jet jet = jets[i];
                Thrusters a = jet.Of;
                if (a.Part == null || a.Rcs == null || a.Rcs.thrusterTransforms == null || jet.K >= a.Rcs.thrusterTransforms.Count) continue;
                Transform tr = a.Rcs.thrusterTransforms[jet.K];
                if (tr == null) continue;
                Vector3 d = (a.Rcs.useZaxis ? tr.forward : tr.up).normalized;
                Vector3 nozzle = tr.position;
                // A jet in air draws shorter than one in vacuum.
                float len = a.Long * Mathf.Lerp(1f, 0.3f, jet.Air), width = len * Mathf.Lerp(0.9f, 0.7f, jet.Air);
                Vector3 toEye = eyePos - nozzle;
                float dist = toEye.magnitude;
                // Skips jets within 5 cm of the eye or beyond 2500, which also keeps every drawn
                // nozzle inside the mesh bounds set below.
                if (dist < 0.05f || dist > 2500f) continue;
                toEye /= dist;
                // towards is 1 when sunlight travels straight at the eye through the jet and -1
                // when the sun is behind the eye.
                float towards = Vector3.Dot(-fromIt, toEye);
                // towards 1 gives 0.6/0.25^1.5 + 0.2 = 5.0; towards -1 gives about 0.38.
                float seen = 0.6f / Mathf.Pow(1.25f - towards, 1.5f) + 0.2f; // forward scatter onto the eye
                // In air, the scattering term is squeezed towards 0.6 + 0.4·seen, so the angle
                // matters less.
                Color glow = jet.Lit ? star * (0.4f * jet.Strength * Mathf.Lerp(seen, 0.6f + 0.4f * seen, jet.Air)) : Color.black;
                // Oxidizer-burning thrusters get an orange glow even in shadow, scaled by Shown so
                // it carries no onset flash.
                if (a.Burns) glow += new Color(1f, 0.5f, 0.35f) * (0.08f * jet.Shown);
                if (jet.Air > 0f && jet.Lit) glow += new Color(0.55f, 0.65f, 0.8f) * (0.05f * jet.Air * jet.Strength);
                // Air adds a flat sunlit or dim bluish term; in vacuum this is black.
                Color lit = jet.Air > 0f ? (jet.Lit ? star * 0.4f + new Color(0.55f, 0.65f, 0.8f) * 0.06f : new Color(0.2f, 0.22f, 0.26f) * 0.15f) * (jet.Air * jet.Strength) : Color.black;
                // The billboard turns about its own axis towards the eye.
                float twist = Mathf.Sqrt(Mathf.Clamp01(1f - Vector3.Dot(d, toEye) * Vector3.Dot(d, toEye)));
                Vector3 across = Vector3.Cross(d, toEye);
                // Falls back to world up when the axis points straight at the eye and the cross
                // product vanishes.
                across = across.sqrMagnitude > 1e-8f ? across.normalized : Vector3.Cross(d, Vector3.up).normalized;
                Quad(n * 8, nozzle - across * (width * 0.5f), nozzle + across * (width * 0.5f),
                     nozzle + d * len + across * (width * 0.5f), nozzle + d * len - across * (width * 0.5f),
                     glow * twist);
                // The glow near the nozzle, facing the eye; further out and larger in air.
                Vector3 at = nozzle + d * (len * 0.2f);
                // Two axes perpendicular to the view, built from the camera's up, so the glow
                // faces the eye.
                Vector3 along = Vector3.Cross(toEye, up).normalized * (width * 0.35f);
                Vector3 out_ = Vector3.Cross(along, toEye).normalized * (width * 0.35f);
                if (jet.Air > 0f)
                {
                    // Full air moves the glow from 0.2 to 0.55 of the length and scales it 2.4
                    // times.
                    at = nozzle + d * (len * Mathf.Lerp(0.2f, 0.55f, jet.Air));
                    along *= 1f + 1.4f * jet.Air;
                    out_ *= 1f + 1.4f * jet.Air;
                }
                Quad(n * 8 + 4, at - along - out_, at + along - out_, at + along + out_, at - along + out_,
                     glow * (1f - twist) * 0.6f + lit);
                n++;
            }
            // Quads left from last time collapse to zero area with zero colour, which adds nothing
            // to the picture.
            for (int i = n * 8; i < usedWas * 8; i++) { spots[i] = Vector3.zero; tints[i] = new Color32(0, 0, 0, 0); }

            usedWas = n;
            drawn = n;

            // Vertices are in world space, so the object stays at the origin with no rotation.
            shown.transform.position = Vector3.zero;
            shown.transform.rotation = Quaternion.identity;
            mesh.vertices = spots;
            mesh.colors32 = tints;
            // A 6000-wide box around the eye covers every jet kept by the 2500 cutoff, so the mesh
            // is not culled.
            mesh.bounds = new Bounds(eyePos, Vector3.one * 6000f);
        }

        /// <summary>Four corners and their colour.</summary>
        private void Quad(int at, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color light)
        {
            // The corner order matches the UV layout and the two triangles made in Make.
            spots[at] = a; spots[at + 1] = b; spots[at + 2] = c; spots[at + 3] = d;
            Color32 k = new Color32(Shown(light.r), Shown(light.g), Shown(light.b), 255);
            tints[at] = k; tints[at + 1] = k; tints[at + 2] = k; tints[at + 3] = k;
        }

        /// <summary>To an output level: gamma 2.2, half range, clamped to 8 bits.</summary>
        private static byte Shown(float light)
        {
            // Light 1 maps to 128 and light 4 to 240; anything above about 4.6 clamps to 255,
            // which leaves headroom for the flash.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(Mathf.Max(0f, light), 1f / 2.2f) * 127.5f), 0, 255);
        }

        /// <summary>Which parts on the loaded vessels have RCS, whether each burns oxidizer and how long its jet is,
        /// and which stock effects to hide.</summary>
        private void Find()
        {
            // Parts that still carry RCS this scan; records for any other part are removed below.
            HashSet<Part> seen = new HashSet<Part>();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null) continue;
                foreach (Part p in v.parts)
                {
                    if (p == null) continue;
                    ModuleRCS rcs = p.FindModuleImplementing<ModuleRCS>();
                    if (rcs == null || rcs.isJustForShow) continue;
                    seen.Add(p);
                    // Known parts are skipped, so hiding happens only when a record is first made.
                    if (all.Exists(t => t.Part == p)) continue;
                    Thrusters a = new Thrusters { Part = p, Rcs = rcs };
                    if (rcs.propellants != null) foreach (Propellant pr in rcs.propellants) if (pr != null && pr.name == "Oxidizer") a.Burns = true;
                    a.Long = 2f * Mathf.Sqrt(Mathf.Max(0.2f, rcs.thrusterPower));
                    if (Fire.Hide)
                    {
                        // Only particle renderers and Waterfall effects that are drawing now.
                        foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                        {
                            // Renderers that are already off are left alone, so Unhide never
                            // switches on one it did not turn off.
                            if (r == null || r.forceRenderingOff) continue;
                            Material m = r.sharedMaterial;
                            if (!(r is ParticleSystemRenderer) && (m == null || m.shader == null
                                || !m.shader.name.StartsWith("Waterfall", StringComparison.Ordinal))) continue;
                            r.forceRenderingOff = true;
                            a.Hidden.Add(r);
                        }
                    }
                    all.Add(a);
                }
            }
            // Runs backwards so RemoveAt does not shift entries still to be checked.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (all[i].Part == null || !seen.Contains(all[i].Part)) { Unhide(all[i]); all.RemoveAt(i); }
            }
        }

        /// <summary>Once: one additive material with the puff picture, and the mesh with two quads per jet.</summary>
        private void Make()
        {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("KSP/Particles/Additive");
            if (shader == null) { Fire.Log("no shader to draw RCS puffs with"); return; }
            picture = Picture();
            ink = new Material(shader) { mainTexture = picture };
            ink.SetColor("_TintColor", new Color(1f, 1f, 1f, 0.5f));
            mesh = new Mesh { name = "Engine Flames RCS puffs" };
            mesh.MarkDynamic();
            shown = new GameObject("Engine Flames RCS puffs") { layer = Layer };
            shown.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = shown.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ink;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            shown.SetActive(false);
            Vector2[] uv = new Vector2[Most * 8];
            // Quad i uses vertices 4i to 4i+3; a jet n owns quads 2n (even, jet) and 2n+1 (odd,
            // glow), matching the offsets in Build.
            for (int i = 0; i < Most * 2; i++)
            {
                // The jet quads use the left half of the picture, the glow quads the right.
                float u = (i & 1) == 0 ? 0f : 0.5f;
                uv[4 * i] = new Vector2(u, 0f); uv[4 * i + 1] = new Vector2(u + 0.5f, 0f);
                uv[4 * i + 2] = new Vector2(u + 0.5f, 1f); uv[4 * i + 3] = new Vector2(u, 1f);
            }
            mesh.vertices = spots; mesh.colors32 = tints; mesh.uv = uv;
            int[] tris = new int[Most * 12];
            // Triangles are fixed for all 192 quads; unused quads just have zero-area vertices.
            for (int i = 0; i < Most * 2; i++)
            {
                int v = 4 * i, t = 6 * i;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2; tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
            }
            mesh.triangles = tris;
        }

        /// <summary>The puff picture: on the left a jet with a Gaussian core widening along it (width 0.03+0.29s),
        /// fading at its end and sides; on the right a round glow.</summary>
        private static Texture2D Picture()
        {
            Texture2D t = new Texture2D(256, 128, TextureFormat.RGBA32, false) { name = "Engine Flames RCS puff", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            const int size = 128;
            Color32[] colours = new Color32[256 * 128];
            for (int d = 0; d < size; d++)
            {
                for (int r = 0; r < size; r++)
                {
                    // s runs along the jet from nozzle (v = 0) to tip, and y across it from -1 to
                    // 1.
                    float s = (d + 0.5f) / size, y = ((r + 0.5f) / size - 0.5f) * 2f;
                    float core = 0.03f + 0.29f * s;
                    float cone = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, s));
                    float sect = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.75f, 1f, Mathf.Abs(y)));
                    // Scaled by 0.03/core, so the core peaks at 1 near the nozzle and falls as it
                    // widens.
                    float f = Mathf.Clamp01(0.03f / core * Mathf.Exp(-0.5f * y * y / (core * core)) * cone * sect);
                    byte px = (byte)(Mathf.Pow(f, 1f / 2.2f) * 255f);
                    // Left half: x is r, y is d, in a row 256 pixels wide.
                    colours[r + d * size * 2] = new Color32(px, px, px, 255);
                    float u = ((r + 0.5f) / size - 0.5f) * 2f, v = ((d + 0.5f) / size - 0.5f) * 2f, rad = Mathf.Sqrt(u * u + v * v);
                    // The round glow is 1 at the centre and about 0.08 at radius 0.3, and fades to
                    // zero between radius 0.6 and 1.
                    byte st = (byte)(Mathf.Pow(Mathf.Clamp01(0.03f / (0.03f + rad) * Mathf.Exp(-2f * rad * rad)
                        * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, rad)))), 1f / 2.2f) * 255f);
                    colours[size + r + d * size * 2] = new Color32(st, st, st, 255);
                }
            }
            t.SetPixels32(colours);
            // Uploaded without mipmaps and made non-readable, which frees the CPU copy.
            t.Apply(false, true);
            return t;
        }

        /// <summary>Shown in the window.</summary>
        public static string Report = "";
    }
}
