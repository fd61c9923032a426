// A stand-in for the game's craft (not the game itself): vessels, parts and their engine and RCS modules,
// as plain fields that the game, or here the example, sets.
using System.Collections.Generic;
using UnityEngine;

public sealed class Vessel : MonoBehaviour
{
    public readonly List<Part> parts = new List<Part>();
    public bool loaded = true;
    public bool packed;
    public CelestialBody mainBody;
    public Vector3d srf_velocity;
    public Vector3d CoMD;
    public double altitude;
    public double atmDensity;
    public double staticPressurekPa;
    public bool directSunlight = true;
}

public sealed class AvailablePart
{
    public string name;
}

public sealed class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public uint flightID;
    public readonly List<PartModule> Modules = new List<PartModule>();

    // The first module that is, or comes from, that type.
    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules)
            if (m is T t) return t;
        return null;
    }
}

public class PartModule : MonoBehaviour
{
    public bool isEnabled = true;
}

public enum EngineType { Generic, Turbine }

public sealed class Propellant
{
    public string name;
}

public class ModuleEngines : PartModule
{
    public List<Transform> thrustTransforms = new List<Transform>();
    public List<float> thrustTransformMultipliers;
    public EngineType engineType;
    public string engineID = "";
    public List<Propellant> propellants = new List<Propellant>();
    public float propellantReqMet = 100f;
    public bool EngineIgnited;
    public bool flameout;
    public float currentThrottle;
    public float maxThrust;
    public float finalThrust;
    public FloatCurve atmosphereCurve = new FloatCurve();
}

public class ModuleRCS : PartModule
{
    public List<Transform> thrusterTransforms = new List<Transform>();
    public float[] thrustForces = new float[0];
    public float thrusterPower = 1f;
    public bool isJustForShow;
    public bool useZaxis;
    public bool rcsEnabled = true;
    public List<Propellant> propellants = new List<Propellant>();
}

// Values at keys, read in between by straight lines and held flat past either end.
public sealed class FloatCurve
{
    private readonly SortedList<float, float> keys = new SortedList<float, float>();

    public void Add(float time, float value) { keys[time] = value; }

    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0f;
        IList<float> t = keys.Keys, v = keys.Values;
        if (time <= t[0]) return v[0];
        for (int i = 1; i < t.Count; i++)
            if (time <= t[i]) return Mathf.Lerp(v[i - 1], v[i], (time - t[i - 1]) / (t[i] - t[i - 1]));
        return v[t.Count - 1];
    }
}
