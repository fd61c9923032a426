// A stand-in for the game (not the game itself): it loads the mods' assemblies, starts the add-ons marked
// for each scene, enters and leaves a flight, and runs frames through the engine stand-in's loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public static class Game
{
    // One frame's length, a fiftieth of a second.
    public const float Frame = 0.02f;

    private static readonly HashSet<Type> started = new HashSet<Type>();

    // Loads each mod's assembly from its file, as the game loads its mods folder, and starts the add-ons
    // marked to start at once.
    public static void Start(params string[] files)
    {
        foreach (string file in files)
            AssemblyLoader.loadedAssemblies.Add(
                new AssemblyLoader.LoadedAssembly(Assembly.LoadFrom(file), Path.GetFileNameWithoutExtension(file)));
        StartAddons(KSPAddon.Startup.Instantly);
    }

    // A new flight scene: what the last scene made is gone, its time starts again, and its add-ons start.
    // The craft, the world and the cameras are then put in it, and FlightGlobals set, as the game does.
    public static void EnterFlight()
    {
        Loop.LoadLevel();
        HighLogic.LoadedSceneIsFlight = true;
        StartAddons(KSPAddon.Startup.Flight);
    }

    // Back out of the flight: everything it made is destroyed, so each add-on's OnDestroy runs.
    public static void LeaveFlight()
    {
        HighLogic.LoadedSceneIsFlight = false;
        FlightGlobals.ready = false;
        FlightGlobals.ActiveVessel = null;
        FlightGlobals.VesselsLoaded.Clear();
        Loop.LoadLevel();
    }

    // Runs frames for about that long.
    public static void Run(float seconds)
    {
        for (int i = 0, n = Mathf.RoundToInt(seconds / Frame); i < n; i++) Loop.Step(Frame);
    }

    // Each class marked for the scene gets a new game object, so its Awake runs; one marked once starts
    // only the first time.
    private static void StartAddons(KSPAddon.Startup scene)
    {
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
            foreach (Type t in a.assembly.GetTypes())
            {
                KSPAddon mark = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
                if (mark == null || mark.startup != scene || (mark.once && !started.Add(t))) continue;
                new GameObject(t.Name).AddComponent(t);
            }
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Instantly, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class AssemblyLoader
{
    public sealed class LoadedAssembly
    {
        public readonly Assembly assembly;
        public readonly string name;

        public LoadedAssembly(Assembly assembly, string name)
        {
            this.assembly = assembly;
            this.name = name;
        }
    }

    // The assemblies loaded from the mods folder, each named after its file.
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
}

public static class FlightGlobals
{
    public static bool ready;
    public static Vessel ActiveVessel;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
}
