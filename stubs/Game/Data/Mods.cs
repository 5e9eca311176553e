// Stand-in for the game's mod loading: a mod folder's ModInfo.xml, its DLLs (IModApi.InitMod) and
// its Config/*.xml read into the item, block, nav object and entity class registries.
// Not the real game; written from the mod's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

/// <summary>A loaded mod.</summary>
public class Mod
{
    public string Path;
    public string Name;
    public string Version;
    public Assembly Assembly;
    public readonly List<Assembly> Assemblies = new List<Assembly>();
}

public static class ModManager
{
    // InitMod runs once per mod assembly in a process, as when the game starts.
    private static readonly HashSet<Assembly> initialised = new HashSet<Assembly>();
    /// <summary>What the log showed while the mods' InitMod ran (once per process).</summary>
    public static readonly List<string> InitLog = new List<string>();
    private static readonly string[] NotModDlls = { "Stubs", "0Harmony" };
    private static readonly string[] NotModPrefixes = { "System.", "Microsoft.", "Mono.", "MonoMod." };

    /// <summary>
    /// Loads the mod in the folder: ModInfo.xml, its DLLs (InitMod once per process), then the
    /// game's own data afresh plus the mod's Config/*.xml, then the atlases.
    /// </summary>
    public static Mod LoadMod(string _folder)
    {
        string folder = System.IO.Path.GetFullPath(_folder);
        string infoFile = System.IO.Path.Combine(folder, "ModInfo.xml");
        if (!File.Exists(infoFile)) throw new FileNotFoundException("No ModInfo.xml in mod folder", infoFile);
        XElement info = XDocument.Load(infoFile).Root;
        Mod mod = new Mod { Path = folder };
        mod.Name = InfoValue(info, "Name") ?? System.IO.Path.GetFileName(folder);
        mod.Version = InfoValue(info, "Version") ?? "";
        Debug.Log("[MODS] Loading mod " + mod.Name + " " + mod.Version + " from " + folder);

        foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            string asmName;
            try { asmName = AssemblyName.GetAssemblyName(dll).Name; } catch (Exception) { continue; }
            if (NotModDlls.Contains(asmName) || NotModPrefixes.Any(p => asmName.StartsWith(p, StringComparison.Ordinal))) continue;
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName) ?? Assembly.LoadFrom(dll);
            mod.Assemblies.Add(asm);
        }
        mod.Assembly = mod.Assemblies.FirstOrDefault();
        foreach (Assembly asm in mod.Assemblies) InitOnce(asm, mod);

        ItemClass.ResetToGameItems();
        Block.ResetToGameBlocks();
        NavObjectClass.Reset();
        ReadConfig(mod);
        UIAtlas.MakeGameAtlases();
        return mod;
    }

    private static string InfoValue(XElement _root, string _name)
    {
        XElement e = _root == null ? null : _root.Descendants(_name).FirstOrDefault();
        return e == null ? null : (string)e.Attribute("value") ?? e.Value;
    }

    private static void InitOnce(Assembly _asm, Mod _mod)
    {
        if (!initialised.Add(_asm)) return;
        Type[] types;
        try { types = _asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        foreach (Type t in types)
        {
            if (!typeof(IModApi).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface) continue;
            Action<string> keep = InitLog.Add;
            StandIn.Logged += keep;
            try { ((IModApi)Activator.CreateInstance(t)).InitMod(_mod); }
            catch (Exception e) { Debug.LogError("[MODS] InitMod of " + t.Name + " failed: " + (e.InnerException ?? e)); }
            finally { StandIn.Logged -= keep; }
        }
    }

    // <property name="..." value="..."/> entries of a config element, nested groups included.
    private static DynamicProperties Props(XElement _e)
    {
        DynamicProperties p = new DynamicProperties();
        foreach (XElement prop in _e.Descendants("property"))
        {
            string n = (string)prop.Attribute("name"), v = (string)prop.Attribute("value");
            if (n != null && v != null) p.SetValue(n, v);
        }
        return p;
    }

    /// <summary>A class named in config: looked up in the mod's assemblies, then in the game's.</summary>
    private static Type FindType(Mod _mod, string _name)
    {
        string name = (_name ?? "").Split(',')[0].Trim();
        if (name.Length == 0) return null;
        foreach (Assembly asm in _mod.Assemblies)
        {
            Type t = asm.GetType(name, false);
            if (t != null) return t;
        }
        return typeof(Block).Assembly.GetType(name, false);
    }

    private static void ReadConfig(Mod _mod)
    {
        string dir = System.IO.Path.Combine(_mod.Path, "Config");
        List<XElement> all = new List<XElement>();
        if (Directory.Exists(dir))
            foreach (string file in Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                all.AddRange(XDocument.Load(file).Descendants());
        Func<string, IEnumerable<XElement>> named = tag => all.Where(e => e.Name.LocalName == tag && e.Attribute("name") != null);

        foreach (XElement e in named("item")) ItemClass.Register((string)e.Attribute("name"), Props(e));
        foreach (XElement e in named("block"))
        {
            string name = (string)e.Attribute("name");
            DynamicProperties props = Props(e);
            string cls = props.GetString("Class");
            Type t = cls.Length == 0 ? typeof(Block) : FindType(_mod, "Block" + cls);
            if (t == null || !typeof(Block).IsAssignableFrom(t)) { Debug.LogError("[MODS] Block " + name + ": class Block" + cls + " not found"); continue; }
            Block.Register((Block)Activator.CreateInstance(t), name, props);
        }
        foreach (XElement e in named("nav_object_class")) NavObjectClass.Register((string)e.Attribute("name"), Props(e));
        foreach (XElement e in named("entity_class"))
        {
            string name = (string)e.Attribute("name");
            DynamicProperties props = Props(e);
            Type t = FindType(_mod, props.GetString("Class"));
            if (t == null || !typeof(Entity).IsAssignableFrom(t)) { Debug.LogError("[MODS] Entity class " + name + ": class " + props.GetString("Class") + " not found"); continue; }
            EntityClass.Register(name, t, new Dictionary<string, string>(props.Values));
        }
    }
}
