// Stand-in for the game's map markers (nav objects): the marker classes defined in config, the
// manager of the current world's live markers, and an entity's own markers.
// Not the real game; written from the mod's calls.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A marker class from nav_objects.xml.</summary>
public class NavObjectClass
{
    private static readonly Dictionary<string, NavObjectClass> classes = new Dictionary<string, NavObjectClass>();

    public string NavObjectClassName;
    public DynamicProperties Properties = new DynamicProperties();

    public static NavObjectClass GetNavObjectClass(string _name)
    {
        NavObjectClass c;
        return _name != null && classes.TryGetValue(_name, out c) ? c : null;
    }
    public static void Register(string _name, DynamicProperties _props)
    {
        classes[_name] = new NavObjectClass { NavObjectClassName = _name, Properties = _props ?? new DynamicProperties() };
    }
    /// <summary>The game itself defines none the mod uses.</summary>
    public static void Reset() { classes.Clear(); }
}

/// <summary>One marker: at a fixed spot, or following an entity while it exists.</summary>
public class NavObject
{
    public NavObjectClass NavObjectClass;
    public string SpriteName;
    public string Text;
    public int Key;
    public bool Visible;
    public Entity TrackedEntity;
    private Vector3 lastPosition;

    public NavObject(NavObjectClass _class, Vector3 _position, string _spriteName, bool _visible, int _key, Entity _entity)
    {
        NavObjectClass = _class; lastPosition = _position; SpriteName = _spriteName; Visible = _visible; Key = _key; TrackedEntity = _entity;
    }
    public Vector3 TrackedPosition
    {
        get { if (TrackedEntity != null) lastPosition = TrackedEntity.position; return lastPosition; }
    }
    public Vector3 GetPosition() { return TrackedPosition; }
    public override string ToString()
    {
        Vector3 p = TrackedPosition;
        return NavObjectClass.NavObjectClassName + " \"" + (Text ?? "") + "\" sprite=" + SpriteName
            + " at " + p.x.ToString("F1") + ", " + p.y.ToString("F1") + ", " + p.z.ToString("F1") + (TrackedEntity != null ? " on entity " + TrackedEntity.entityId : " (fixed)");
    }
}

/// <summary>The live markers of the current world (one manager per world).</summary>
public class NavObjectManager
{
    private static NavObjectManager instance;
    private static World instanceWorld;

    public readonly List<NavObject> NavObjectList = new List<NavObject>();

    private static World CurrentWorld { get { return GameManager.Instance == null ? null : GameManager.Instance.World; } }
    public static bool HasInstance { get { return CurrentWorld != null; } }
    public static NavObjectManager Instance
    {
        get
        {
            World w = CurrentWorld;
            if (w == null) return null;
            if (instance == null || !ReferenceEquals(instanceWorld, w)) { instance = new NavObjectManager(); instanceWorld = w; }
            return instance;
        }
    }

    /// <summary>Adds a marker of a configured class; an unknown class gives null.</summary>
    public NavObject RegisterNavObject(string _className, Vector3 _trackedPosition, string _spriteName, bool _visible, int _navId, Entity _trackedEntity)
    {
        NavObjectClass c = NavObjectClass.GetNavObjectClass(_className);
        if (c == null) return null;
        if (string.IsNullOrEmpty(_spriteName)) _spriteName = c.Properties.GetString("sprite_name");
        NavObject nav = new NavObject(c, _trackedPosition, _spriteName, _visible, _navId, _trackedEntity);
        NavObjectList.Add(nav);
        return nav;
    }
    public void UnRegisterNavObject(NavObject _navObject) { NavObjectList.Remove(_navObject); }

    public List<NavObject> FindFor(Entity _entity, string _className)
    {
        List<NavObject> found = new List<NavObject>();
        foreach (NavObject n in NavObjectList)
            if (ReferenceEquals(n.TrackedEntity, _entity) && (_className == null || n.NavObjectClass.NavObjectClassName == _className)) found.Add(n);
        return found;
    }
}

public partial class EntityAlive
{
    /// <summary>Puts a marker of the class on this entity (or updates the one it has); false for an unknown class.</summary>
    public bool AddNavObject(string _navObjectClass, string _spriteName = "", string _text = "")
    {
        NavObjectManager m = NavObjectManager.Instance;
        if (m == null) return false;
        List<NavObject> mine = m.FindFor(this, _navObjectClass);
        NavObject nav = mine.Count > 0 ? mine[0] : m.RegisterNavObject(_navObjectClass, position, _spriteName, true, entityId, this);
        if (nav == null) return false;
        if (!string.IsNullOrEmpty(_spriteName)) nav.SpriteName = _spriteName;
        nav.Text = _text;
        return true;
    }
    /// <summary>Takes this entity's markers of the class off the map.</summary>
    public void RemoveNavObject(string _navObjectClass)
    {
        NavObjectManager m = NavObjectManager.Instance;
        if (m == null) return;
        foreach (NavObject n in m.FindFor(this, _navObjectClass)) m.UnRegisterNavObject(n);
    }
}
