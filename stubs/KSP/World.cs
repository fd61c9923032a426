// A stand-in for the game's world (not the game itself): planets, the sun, the flight camera, and the
// double-precision vector the game keeps positions in.
using System;
using UnityEngine;

public sealed class CelestialBody : MonoBehaviour
{
    public bool atmosphere;
    public double atmosphereDepth;
    public Vector3d position;
}

public sealed class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;

    private void Awake() { fetch = this; }
}

public sealed class Sun : MonoBehaviour
{
    public static Sun Instance;
    public Light sunLight;

    private void Awake() { Instance = this; }
}

public sealed class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera[] cameras = new Camera[0];

    private void Awake() { fetch = this; }
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public Vector3d normalized
    {
        get { double m = magnitude; return m > 1e-12 ? this / m : new Vector3d(); }
    }

    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
}
