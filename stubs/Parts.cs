// Stand-in for the game's part API (global namespace): part modules with the events and fields
// of their [KSPEvent] and [KSPField] attributes, parts with resource stores that draw on the
// vessel's other parts, the resource library and config nodes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiFormat;
    public string guiName;
    public string guiUnits;
    public bool isPersistant;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool active = true;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
    public string name;
}

/// <summary>
/// A button of a part's right-click menu.
/// </summary>
public class BaseEvent
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool active;
    readonly Action onPress;

    public BaseEvent(string name, KSPEvent attribute, Action onPress)
    {
        this.name = name;
        guiName = attribute.guiName;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        active = attribute.active;
        this.onPress = onPress;
    }

    public void Invoke()
    {
        onPress();
    }
}

public class BaseEventList : List<BaseEvent>
{
    /// <summary>
    /// Null for a name the module has no event for.
    /// </summary>
    public BaseEvent this[string name]
    {
        get { return Find(e => e.name == name); }
    }
}

/// <summary>
/// A value of a part's right-click menu, read from the module's field.
/// </summary>
public class BaseField
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiFormat;
    public string guiUnits;
    readonly FieldInfo field;
    readonly object host;

    public BaseField(FieldInfo field, KSPField attribute, object host)
    {
        name = field.Name;
        guiName = attribute.guiName;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        guiFormat = attribute.guiFormat;
        guiUnits = attribute.guiUnits;
        this.field = field;
        this.host = host;
    }

    public object GetValue()
    {
        return field.GetValue(host);
    }
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string name]
    {
        get { return Find(f => f.name == name); }
    }
}

public class PartModule : MonoBehaviour
{
    public enum StartState
    {
        Editor,
        Landed
    }

    public Part part;
    BaseEventList events;
    BaseFieldList fields;

    public Vessel vessel
    {
        get { return part.vessel; }
    }

    public string moduleName
    {
        get { return GetType().Name; }
    }

    /// <summary>
    /// Built from the [KSPEvent] methods; an event is named by its attribute's name, else by its
    /// method.
    /// </summary>
    public BaseEventList Events
    {
        get
        {
            if (events == null)
            {
                events = new BaseEventList();
                foreach (Type t in ModuleTypes())
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        KSPEvent a = m.GetCustomAttribute<KSPEvent>();
                        if (a != null)
                            events.Add(new BaseEvent(a.name ?? m.Name, a, () => m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null)));
                    }
            }
            return events;
        }
    }

    public BaseFieldList Fields
    {
        get
        {
            if (fields == null)
            {
                fields = new BaseFieldList();
                foreach (Type t in ModuleTypes())
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        KSPField a = f.GetCustomAttribute<KSPField>();
                        if (a != null)
                            fields.Add(new BaseField(f, a, this));
                    }
            }
            return fields;
        }
    }

    IEnumerable<Type> ModuleTypes()
    {
        for (Type t = GetType(); t != typeof(PartModule); t = t.BaseType)
            yield return t;
    }

    public virtual void OnStart(StartState state)
    {
    }

    public virtual void OnUpdate()
    {
    }
}

public class PartResourceDefinition
{
    public string name;
    public int id;
    /// <summary>
    /// Tonnes a unit.
    /// </summary>
    public float density;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance;
    readonly List<PartResourceDefinition> definitions = new List<PartResourceDefinition>();

    /// <summary>
    /// Defines a resource; ids count up from 1, so none is 0.
    /// </summary>
    public PartResourceDefinition Add(string name, float density)
    {
        PartResourceDefinition d = new PartResourceDefinition { name = name, density = density, id = definitions.Count + 1 };
        definitions.Add(d);
        return d;
    }

    public PartResourceDefinition GetDefinition(string name)
    {
        return definitions.Find(d => d.name == name);
    }
}

public class PartResource
{
    public PartResourceDefinition info;
    public double amount;
    public double maxAmount;
    public bool flowState;

    public string resourceName
    {
        get { return info.name; }
    }
}

public class PartResourceList
{
    public List<PartResource> list = new List<PartResource>();

    public PartResource Get(int id)
    {
        return list.Find(r => r.info.id == id);
    }

    /// <summary>
    /// Get reads the list itself, so there is no index to rebuild.
    /// </summary>
    public void UpdateList()
    {
    }
}

public class DragCube
{
    public Vector3 Size;
    public float[] Area = new float[6];
    public float[] Depth = new float[6];
}

public class DragCubeList
{
    public List<DragCube> Cubes = new List<DragCube>();

    /// <summary>
    /// The stand-in has no aerodynamics, so there is nothing to recompute.
    /// </summary>
    public void ForceUpdate(bool areas, bool drag, bool resetProcTo1)
    {
    }
}

public class Part : MonoBehaviour
{
    public List<PartModule> Modules = new List<PartModule>();
    public PartResourceList Resources = new PartResourceList();
    public DragCubeList DragCubes = new DragCubeList();
    public Vessel vessel;
    public Rigidbody rigidbody;
    public float mass;
    public float explosionPotential;
    public double temperature;
    public double staticPressureAtm;
    public double atmDensity;
    public Vector3 bodyLiftLocalPosition;

    /// <summary>
    /// Builds a store from the node's name, amount, maxAmount and flowState (on unless it says
    /// false); null, with a log line, for a resource the library lacks.
    /// </summary>
    public PartResource AddResource(ConfigNode node)
    {
        PartResourceDefinition info = PartResourceLibrary.Instance.GetDefinition(node.GetValue("name"));
        if (info == null)
        {
            Debug.Log("[Part] no resource " + node.GetValue("name") + " in the library");
            return null;
        }
        PartResource r = new PartResource
        {
            info = info,
            amount = double.Parse(node.GetValue("amount")),
            maxAmount = double.Parse(node.GetValue("maxAmount")),
            flowState = !node.HasValue("flowState") || bool.Parse(node.GetValue("flowState"))
        };
        Resources.list.Add(r);
        return r;
    }

    public double GetResourceMass()
    {
        return Resources.list.Sum(r => r.amount * r.info.density);
    }

    public double RequestResource(string resourceName, double demand)
    {
        PartResourceDefinition info = PartResourceLibrary.Instance.GetDefinition(resourceName);
        return info == null ? 0 : RequestResource(info.id, demand);
    }

    /// <summary>
    /// Takes up to the demand from the flow-enabled stores of that resource on the vessel's other
    /// parts and returns what it took; a negative demand puts back, up to their room.
    /// </summary>
    public double RequestResource(int id, double demand)
    {
        double moved = 0;
        if (vessel == null)
            return 0;
        foreach (Part p in vessel.parts)
        {
            if (p == this)
                continue;
            foreach (PartResource r in p.Resources.list)
            {
                if (r.info.id != id || !r.flowState)
                    continue;
                double step = demand > 0 ? Math.Min(demand - moved, r.amount) : Math.Max(demand - moved, r.amount - r.maxAmount);
                r.amount -= step;
                moved += step;
            }
        }
        return moved;
    }
}

public class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public void AddValue(string name, object value)
    {
        values.Add(new KeyValuePair<string, string>(name, value.ToString()));
    }

    public bool HasValue(string name)
    {
        return values.Any(v => v.Key == name);
    }

    public string GetValue(string name)
    {
        return values.FirstOrDefault(v => v.Key == name).Value;
    }
}

public class UIPartActionWindow : MonoBehaviour
{
    public Part part;
    public bool displayDirty;
}
