// A stand-in for the volume renderer (not the renderer itself): once a frame in flight it asks for the
// sources of its volumes, takes the exhausts offered and keeps them for a reader to see; it draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    // One exhaust offered: where its rim is, which way it goes, how wide, long and hard, and its tint.
    public struct Exhaust
    {
        public int id;
        public Vector3 rim, along;
        public Vector3d going;
        public float nozzle, flame, running, reach, warm, fire;
        public int tint, kind;
        public Transform rides;
    }

    // How the jets sway.
    public static class Settings
    {
        public static float JetUneven = 1f;
        public static float JetWavers = 0.05f;
    }

    public static class Sources
    {
        private static List<Exhaust> offered = new List<Exhaust>();
        private static bool rebuilding;

        // Raised once per rebuild, for the sources to be offered.
        public static event Action Asked;

        // The feature level of the version this stands for: fuels from 2, plasma from 3, jets from 5.
        public static int Level = 5;

        // The exhausts taken in the last rebuild.
        public static IList<Exhaust> Taken { get; private set; } = new List<Exhaust>().AsReadOnly();

        // While its add-on runs in a flight with a camera to draw for.
        public static bool Ready
        {
            get
            {
                if (Rebuild.Running == null || FlightCamera.fetch == null || FlightCamera.fetch.cameras == null) return false;
                foreach (Camera c in FlightCamera.fetch.cameras) if (c != null && c.enabled) return true;
                return false;
            }
        }

        // Takes an exhaust offered during a rebuild, when it has a nozzle, a flame and is running.
        public static bool Burning(ref Exhaust e)
        {
            if (!rebuilding || e.nozzle <= 0f || e.flame <= 0f || e.running <= 0f) return false;
            offered.Add(e);
            return true;
        }

        internal static void Build()
        {
            offered = new List<Exhaust>();
            rebuilding = true;
            try { Asked?.Invoke(); }
            finally { rebuilding = false; }
            Taken = offered.AsReadOnly();
        }
    }

    // Its add-on in each flight: a rebuild every frame.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Rebuild : MonoBehaviour
    {
        internal static Rebuild Running;

        private void Awake() { Running = this; }
        private void LateUpdate() { Sources.Build(); }
    }
}
