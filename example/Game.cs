// Plays the game's part for the plug-in: it holds the save, the scenes and their scenarios, builds
// the craft (an envelope with a lift cell and a ballonet, a controller and a tank), starts its
// modules, runs its physics ticks, presses its buttons and shows its right-click menus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Aerostat;
using KSP;
using UnityEngine;

/// <summary>
/// Simulates the host around the plug-in from one save file. The constructor sets up the resource
/// library and the bodies, then reads the file's key = value lines into one shared node. Load moves
/// between scenes: the scenarios of a scene read that node when it is entered and write a fresh one
/// when it is left or on Save, so scenario state crosses scene changes only through the node. In
/// the editor and in flight, each Load builds the craft anew, and the parts list it fills is the
/// state that Run, Click, Show and Detach then work on.
/// </summary>
public class Game
{
    readonly string savePath;
    ConfigNode saved = new ConfigNode("GAME");
    readonly List<ScenarioModule> scenarios = new List<ScenarioModule>();
    public readonly List<Part> parts = new List<Part>();
    public Vessel vessel;
    public readonly CelestialBody home;

    public Game(string savePath)
    {
        this.savePath = savePath;
        // Both steps are 0.02 s, the tick that Run integrates with, so a module reading either one
        // gets the same value.
        Time.fixedDeltaTime = Time.deltaTime = 0.02f;

        // Densities are tonnes per unit: the tank's 3000 Hydrogen weigh 3000 × 0.00008988 ≈ 0.27
        // t. Ids follow this order from 1, so ElectricCharge is 1.
        PartResourceLibrary.Instance = new PartResourceLibrary();
        PartResourceLibrary.Instance.Add("ElectricCharge", 0);
        PartResourceLibrary.Instance.Add("IntakeAtm", 0.0012f);
        PartResourceLibrary.Instance.Add("Hydrogen", 0.00008988f);
        PartResourceLibrary.Instance.Add("Helium", 0.0001786f);

        // home is the same object listed second in FlightGlobals.Bodies, so the position Load and
        // Run give it shows through the global list.
        home = new CelestialBody { name = "Kerbin", Radius = 600000, surfaceGravity = 9.81, seaLevelPressure = 101.325, seaLevelTemperature = 288.15, scaleHeight = 5600, lapseRate = 0.0065, molarMass = 0.0289644 };
        FlightGlobals.Bodies = new List<CelestialBody>
        {
            new CelestialBody { name = "Sun", Radius = 261600000, surfaceGravity = 17.1, seaLevelPressure = 16, seaLevelTemperature = 5800, scaleHeight = 40000, lapseRate = 0, molarMass = 0.002 },
            home,
            new CelestialBody { name = "Mun", Radius = 200000, surfaceGravity = 1.63 },
            new CelestialBody { name = "Duna", Radius = 320000, surfaceGravity = 2.94, seaLevelPressure = 6.75, seaLevelTemperature = 250, scaleHeight = 5700, lapseRate = 0.004, molarMass = 0.042 }
        };

        // Each line splits at its first '=', so a value may itself contain '='. Lines with no '=',
        // or starting with one, are skipped. A missing file leaves the node empty.
        if (File.Exists(savePath))
            foreach (string line in File.ReadAllLines(savePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    saved.AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        // The game starts at the space centre.
        Load(GameScenes.SPACECENTER);
    }

    /// <summary>
    /// Leaves the scene (its scenarios save into the game), then enters the new one: creates the
    /// scenarios that name it and loads them, and in the editor or flight loads the craft anew and
    /// starts its modules.
    /// </summary>
    public string Load(GameScenes scene)
    {
        // This runs before the scenarios are destroyed, so their state reaches the node that the
        // next scene's scenarios load from.
        SaveScenarios();
        foreach (ScenarioModule s in scenarios)
            UnityEngine.Object.Destroy(s.gameObject);
        scenarios.Clear();
        foreach (Part p in parts)
            UnityEngine.Object.Destroy(p.gameObject);
        parts.Clear();
        vessel = null;
        FlightGlobals.ActiveVessel = null;
        EditorLogic.fetch.ship = new ShipConstruct();
        HighLogic.LoadedScene = scene;

        // Each type in the plug-in's assembly whose KSPScenario lists this scene gets its own
        // GameObject, named after the type, and loads from the same shared node.
        foreach (Type t in typeof(ModuleGasCell).Assembly.GetTypes())
        {
            KSPScenario a = t.GetCustomAttribute<KSPScenario>();
            if (a != null && a.tgtScenes.Contains(scene))
            {
                ScenarioModule s = (ScenarioModule)new GameObject(t.Name).AddComponent(t);
                s.OnLoad(saved);
                scenarios.Add(s);
            }
        }
        // The space centre builds no craft; only its scenarios are live there.
        if (scene == GameScenes.SPACECENTER)
            return "at the space centre";

        BuildCraft();
        if (scene == GameScenes.EDITOR)
            EditorLogic.fetch.ship.parts = parts;
        else
        {
            vessel = new Vessel { parts = parts, mainBody = home };
            FlightGlobals.ActiveVessel = vessel;
            // The craft sits at the origin and the body's centre one radius below it, which puts
            // the craft on the ground at altitude 0.
            home.position = new Vector3d(0, -home.Radius, 0);
            foreach (Part p in parts)
            {
                p.vessel = vessel;
                // Parts get a Rigidbody only in flight; Run reads and clears the forces collected
                // on it.
                p.rigidbody = p.gameObject.AddComponent<Rigidbody>();
            }
        }
        // The atmosphere is set before OnStart, so modules start with ground-level conditions; in
        // the editor the altitude is always 0.
        UpdateAtmosphere();
        // The module list is a snapshot, so OnStart can change the parts' module lists without
        // breaking the loop.
        foreach (PartModule m in parts.SelectMany(p => p.Modules).ToList())
            m.OnStart(scene == GameScenes.EDITOR ? PartModule.StartState.Editor : PartModule.StartState.Landed);
        // In flight the first frame follows the start, before the player can press anything.
        if (vessel != null)
            Frame();
        return scene == GameScenes.EDITOR ? "craft loaded into the editor" : "craft on " + home.name + "'s ground";
    }

    /// <summary>
    /// This writes into a fresh node, so only the keys the current scenarios save survive. With no
    /// scenarios loaded, as on the constructor's first Load, the node read from the file is kept as
    /// it is.
    /// </summary>
    void SaveScenarios()
    {
        if (scenarios.Count == 0)
            return;
        saved = new ConfigNode("GAME");
        foreach (ScenarioModule s in scenarios)
            s.OnSave(saved);
    }

    public string Save()
    {
        SaveScenarios();
        // Writes one key = value line per entry, the form the constructor reads back.
        File.WriteAllLines(savePath, saved.values.Select(v => v.Key + " = " + v.Value));
        return "saved to " + savePath;
    }

    /// <summary>
    /// Builds three parts in the order envelope, controller, tank, weighing 0.5, 0.1 and 0.2. Click
    /// counts buttons and Show lists menus in this same order.
    /// </summary>
    void BuildCraft()
    {
        Part envelope = AddPart("envelope", 0.5f);
        // Placeholder model: the envelope's mesh and collider, one small triangle each.
        GameObject model = new GameObject("model");
        model.transform.SetParent(envelope.transform);
        foreach (string meshName in new[] { "mesh", "collider" })
        {
            GameObject g = new GameObject(meshName);
            g.transform.SetParent(model.transform);
            g.AddComponent<MeshFilter>().mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) };
        }
        AddModule<ModuleAerostat>(envelope);
        // Both gas cells share the envelope part: the lift cell holds hydrogen in a volume of
        // 2000, the ballonet holds atmosphere in 500.
        ModuleGasCell liftCell = AddModule<ModuleGasCell>(envelope);
        liftCell.cellName = "Lift Cell";
        liftCell.gasIndex = ModuleGasCell.HYDROGEN;
        liftCell.cellVolume = 2000;
        liftCell.liftCell = true;
        ModuleGasCell ballonet = AddModule<ModuleGasCell>(envelope);
        ballonet.cellName = "Ballonet";
        ballonet.gasIndex = ModuleGasCell.ATMOSPHERE;
        ballonet.cellVolume = 500;

        AddModule<ModuleAerostatControler>(AddPart("controller", 0.1f));

        Part tank = AddPart("tank", 0.2f);
        AddResource(tank, "Hydrogen", 3000);
        AddResource(tank, "ElectricCharge", 50);
    }

    Part AddPart(string name, float mass)
    {
        Part p = new GameObject(name).AddComponent<Part>();
        p.mass = mass;
        parts.Add(p);
        return p;
    }

    /// <summary>
    /// The module also goes into p.Modules, because Frame, Click and Show walk that list, not the
    /// GameObject's components.
    /// </summary>
    static T AddModule<T>(Part p) where T : PartModule
    {
        T m = p.gameObject.AddComponent<T>();
        m.part = p;
        p.Modules.Add(m);
        return m;
    }

    /// <summary>
    /// amount equals maxAmount, so every store starts full; with no flowState value, the store
    /// flows.
    /// </summary>
    static void AddResource(Part p, string name, double amount)
    {
        ConfigNode node = new ConfigNode("RESOURCE");
        node.AddValue("name", name);
        node.AddValue("amount", amount);
        node.AddValue("maxAmount", amount);
        p.AddResource(node);
    }

    void UpdateAtmosphere()
    {
        double altitude = vessel == null ? 0 : vessel.altitude;
        foreach (Part p in parts)
        {
            // Dividing by 101.325 kPa, one standard atmosphere, turns the body's pressure into
            // atmospheres. Every part gets the same values from the single vessel altitude.
            p.staticPressureAtm = home.GetPressure(altitude) / 101.325;
            p.temperature = home.GetTemperature(altitude);
            p.atmDensity = home.GetDensity(home.GetPressure(altitude), p.temperature);
        }
    }

    /// <summary>
    /// Physics ticks of 0.02 s: every module's FixedUpdate; in flight the forces added and the
    /// body's gravity move the craft up or down, not below the ground, then every module's
    /// OnUpdate.
    /// </summary>
    public string Run(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            UpdateAtmosphere();
            // Each part's GameObject sends FixedUpdate to all of its MonoBehaviours, modules
            // included. The loop runs over a snapshot, so a handler may change the parts list.
            foreach (Part p in parts.ToList())
                p.gameObject.SendMessage("FixedUpdate");
            // In the editor a tick only runs FixedUpdate: no forces are applied and no OnUpdate is
            // called.
            if (vessel == null)
                continue;

            Vector3d up = vessel.upAxis;
            double force = 0;
            foreach (Part p in parts)
            {
                // Only the upward component of each part's forces counts. Clearing addedForce
                // keeps each force to the tick it was added in.
                force += Vector3d.Dot(p.rigidbody.addedForce, up);
                p.rigidbody.addedForce = new Vector3();
            }
            double accel = force / vessel.GetTotalMass() + Vector3d.Dot(FlightGlobals.getGeeForceAtPosition(new Vector3d()), up);
            // Speed is updated before altitude, which then uses the new speed: from rest with a
            // net 1 m/s², one tick gives 0.02 m/s and 0.0004 m.
            vessel.verticalSpeed += accel * Time.fixedDeltaTime;
            vessel.altitude += vessel.verticalSpeed * Time.fixedDeltaTime;
            // The ground stops a descent but keeps an upward speed, so the craft can lift off on
            // the next tick.
            if (vessel.altitude <= 0)
            {
                vessel.altitude = 0;
                vessel.verticalSpeed = Math.Max(vessel.verticalSpeed, 0);
            }
            // The body moves instead of the craft, which stays at the origin where gravity is
            // sampled.
            home.position = new Vector3d(0, -(home.Radius + vessel.altitude), 0);
            Frame();
        }
        if (vessel == null)
            return ticks + " ticks";
        return string.Format("altitude {0:F1} m, vertical speed {1:F3} m/s", vessel.altitude, vessel.verticalSpeed);
    }

    void Frame()
    {
        foreach (PartModule m in parts.SelectMany(p => p.Modules).ToList())
            m.OnUpdate();
    }

    static bool Shown(BaseEvent e)
    {
        // An event must also be active; in scenes other than flight and the editor, nothing is
        // shown.
        return e.active && (HighLogic.LoadedSceneIsFlight ? e.guiActive : HighLogic.LoadedSceneIsEditor && e.guiActiveEditor);
    }

    static bool Shown(BaseField f)
    {
        return HighLogic.LoadedSceneIsFlight ? f.guiActive : HighLogic.LoadedSceneIsEditor && f.guiActiveEditor;
    }

    /// <summary>
    /// Presses the k-th shown button of that event name.
    /// </summary>
    public string Click(string name, int k = 1)
    {
        // Each module contributes at most its first event of that name, and k counts from 1 in
        // part order, then module order.
        List<BaseEvent> shown = parts.SelectMany(p => p.Modules).Select(m => m.Events[name]).Where(e => e != null && Shown(e)).ToList();
        if (k < 1 || k > shown.Count)
            return "no shown button " + name + (k > 1 ? " " + k : "");
        BaseEvent pressed = shown[k - 1];
        // The label is kept from before the press because a handler may rename its button; a
        // change is reported with the new name.
        string label = pressed.guiName;
        pressed.Invoke();
        return "pressed " + label + (pressed.guiName != label ? " (now " + pressed.guiName + ")" : "");
    }

    /// <summary>
    /// Each part's right-click menu: its resources, then each module's shown fields and buttons.
    /// </summary>
    public string Show()
    {
        StringBuilder sb = new StringBuilder();
        foreach (Part p in parts)
        {
            sb.AppendLine(p.gameObject.name);
            foreach (PartResource r in p.Resources.list)
                sb.AppendLine(string.Format("  {0}: {1:F2} / {2:F2}", r.resourceName, r.amount, r.maxAmount));
            foreach (PartModule m in p.Modules)
            {
                foreach (BaseField f in m.Fields.Where(Shown))
                {
                    object v = f.GetValue();
                    IFormattable formattable = v as IFormattable;
                    // guiFormat applies only to formattable values; other values print through
                    // ToString, and a null unit adds nothing.
                    sb.AppendLine("  " + f.guiName + ": " + (formattable != null && f.guiFormat != null ? formattable.ToString(f.guiFormat, null) : v) + f.guiUnits);
                }
                foreach (BaseEvent e in m.Events.Where(Shown))
                    sb.AppendLine("  [" + e.guiName + "] click " + e.name);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Draws the post-draw queue and hands back what it printed.
    /// </summary>
    public string Gui()
    {
        TextWriter screen = Console.Out;
        StringWriter drawn = new StringWriter();
        Console.SetOut(drawn);
        try
        {
            RenderingManager.DrawPostDrawQueue();
        }
        finally
        {
            Console.SetOut(screen);
        }
        return drawn.ToString();
    }

    /// <summary>
    /// The part leaves the craft and the simulation, and the game reports the vessel modified.
    /// </summary>
    public string Detach(string name)
    {
        // Finds the first part whose GameObject has that name.
        Part p = parts.Find(x => x.gameObject.name == name);
        if (vessel == null || p == null)
            return "no part " + name + " on a craft in flight";
        // The part leaves the parts list before the event fires, then Destroy sends OnDestroy to
        // its components.
        parts.Remove(p);
        UnityEngine.Object.Destroy(p.gameObject);
        GameEvents.onVesselWasModified.Fire(vessel);
        return name + " detached";
    }
}
