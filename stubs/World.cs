// Stand-in for the game's world and host API (global namespace, and the namespaces KSP, KSP.IO and
// FinePrint.Utilities that the plug-in imports): vessels, bodies with an atmosphere model and
// gravity, scenes, the editor's ship, game events, the post-draw queue and scenarios.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public double magnitude
    {
        get { return Math.Sqrt(x * x + y * y + z * z); }
    }

    public Vector3d normalized
    {
        get { return this * (1 / magnitude); }
    }

    public static double Dot(Vector3d a, Vector3d b)
    {
        return a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public static Vector3d operator *(Vector3d a, double d)
    {
        return new Vector3d(a.x * d, a.y * d, a.z * d);
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static implicit operator Vector3d(Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }

    public static explicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }
}

/// <summary>
/// A body with gravity and, where its sea-level pressure is above 0, an atmosphere: pressure falls
/// off over the scale height, temperature by a lapse rate down to a floor.
/// </summary>
public class CelestialBody
{
    const double R = 8.314462618;

    public string name;
    public double Radius;
    /// <summary>
    /// Gravity at the surface, m/s2.
    /// </summary>
    public double surfaceGravity;
    public double seaLevelPressure;       // kPa
    public double seaLevelTemperature;    // K
    public double scaleHeight;            // m
    public double lapseRate;              // K/m
    public double molarMass;              // kg/mol of its air
    /// <summary>
    /// Where the host puts its centre; the active vessel is at the origin.
    /// </summary>
    public Vector3d position;

    public bool atmosphere
    {
        get { return seaLevelPressure > 0; }
    }

    public double atmDensityASL
    {
        get { return GetDensity(seaLevelPressure, seaLevelTemperature); }
    }

    /// <summary>
    /// kPa at that altitude.
    /// </summary>
    public double GetPressure(double altitude)
    {
        return seaLevelPressure * Math.Exp(-Math.Max(altitude, 0) / scaleHeight);
    }

    public double GetTemperature(double altitude)
    {
        return Math.Max(seaLevelTemperature - lapseRate * Math.Max(altitude, 0), seaLevelTemperature * 0.6);
    }

    /// <summary>
    /// kg/m3 of its air at a pressure in kPa and a temperature in K.
    /// </summary>
    public double GetDensity(double pressure, double temperature)
    {
        return pressure * 1000 * molarMass / (R * temperature);
    }
}

public class Vessel
{
    public List<Part> parts = new List<Part>();
    public CelestialBody mainBody;
    public double altitude;
    public double verticalSpeed;

    public Vector3d upAxis
    {
        get { return (new Vector3d() - mainBody.position).normalized; }
    }

    public Transform GetTransform()
    {
        return parts[0].transform;
    }

    public float GetTotalMass()
    {
        return (float)parts.Sum(p => p.mass + p.GetResourceMass());
    }

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        return parts.SelectMany(p => p.Modules.OfType<T>()).ToList();
    }
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();

    public float GetTotalMass()
    {
        return (float)parts.Sum(p => p.mass + p.GetResourceMass());
    }
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static Vessel ActiveVessel;

    public static Vector3d ship_upAxis
    {
        get { return ActiveVessel.upAxis; }
    }

    /// <summary>
    /// The active vessel's body's pull at a world position, falling off with the square of the
    /// distance from its centre.
    /// </summary>
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        CelestialBody body = ActiveVessel.mainBody;
        Vector3d r = pos - body.position;
        double d = body.Radius / r.magnitude;
        return r.normalized * (-body.surfaceGravity * d * d);
    }
}

public enum GameScenes
{
    SPACECENTER,
    EDITOR,
    FLIGHT
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.SPACECENTER;
    public static GUISkin Skin = new GUISkin();

    public static bool LoadedSceneIsFlight
    {
        get { return LoadedScene == GameScenes.FLIGHT; }
    }

    public static bool LoadedSceneIsEditor
    {
        get { return LoadedScene == GameScenes.EDITOR; }
    }
}

public class EditorLogic
{
    public static EditorLogic fetch = new EditorLogic();
    public ShipConstruct ship = new ShipConstruct();

    public static List<Part> SortedShipList
    {
        get { return fetch.ship.parts; }
    }

    public static Part RootPart
    {
        get { return fetch.ship.parts.FirstOrDefault(); }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler)
    {
        handlers.Add(handler);
    }

    public void Remove(OnEvent handler)
    {
        handlers.Remove(handler);
    }

    public void Fire(T data)
    {
        foreach (OnEvent h in handlers.ToList())
            h(data);
    }
}

public static class GameEvents
{
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
}

public delegate void Callback();

/// <summary>
/// The post-draw queue: the host draws it, spot by spot; a callback added twice is drawn twice.
/// </summary>
public static class RenderingManager
{
    static readonly List<KeyValuePair<int, Callback>> queue = new List<KeyValuePair<int, Callback>>();

    public static void AddToPostDrawQueue(int queueSpot, Callback drawFunction)
    {
        queue.Add(new KeyValuePair<int, Callback>(queueSpot, drawFunction));
    }

    public static void RemoveFromPostDrawQueue(int queueSpot, Callback drawFunction)
    {
        int i = queue.FindIndex(e => e.Key == queueSpot && e.Value == drawFunction);
        if (i >= 0)
            queue.RemoveAt(i);
    }

    public static void DrawPostDrawQueue()
    {
        foreach (KeyValuePair<int, Callback> e in queue.OrderBy(e => e.Key).ToList())
            e.Value();
    }
}

// The plug-in's scenario imports the namespaces KSP and FinePrint.Utilities, so the scenario's
// types stand in them.
namespace KSP
{
    public class ScenarioModule : MonoBehaviour
    {
        public virtual void OnLoad(ConfigNode node)
        {
        }

        public virtual void OnSave(ConfigNode node)
        {
        }
    }

    /// <summary>
    /// The scenes in which the host creates the scenario and loads it from the save.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class KSPScenario : Attribute
    {
        public FinePrint.Utilities.ScenarioCreationOptions createOptions;
        public GameScenes[] tgtScenes;

        public KSPScenario(FinePrint.Utilities.ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
        {
            this.createOptions = createOptions;
            this.tgtScenes = tgtScenes;
        }
    }
}

namespace FinePrint.Utilities
{
    public enum ScenarioCreationOptions
    {
        AddToAllGames
    }
}

namespace KSP.IO
{
    /// <summary>
    /// A plug-in's settings: key = value lines in PluginData/&lt;type name&gt;.cfg.
    /// </summary>
    public class PluginConfiguration
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        PluginConfiguration(string path)
        {
            this.path = path;
        }

        public static PluginConfiguration CreateForType<T>()
        {
            return new PluginConfiguration(System.IO.Path.Combine("PluginData", typeof(T).Name + ".cfg"));
        }

        public void load()
        {
            values.Clear();
            if (!System.IO.File.Exists(path))
                return;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public T GetValue<T>(string key, T defaultValue)
        {
            string v;
            return values.TryGetValue(key, out v) ? (T)Convert.ChangeType(v, typeof(T)) : defaultValue;
        }
    }
}
