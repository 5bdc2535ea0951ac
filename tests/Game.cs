using System;
using System.IO;
using BepInEx.Configuration;
using ShadowTrim;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The stand-ins keep static state (the scene, the console's commands, Harmony's patches): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plug-in as the example host does, into the host's world, with a settings folder of
// its own, reads what the console and the log print, and destroys all of it at the end.
public abstract class Game : IDisposable
{
    protected const string General = "01 General", Distance = "02 Shadow distance by layer", Flat = "03 Flat on the ground";
    /// <summary>
    /// Fresh folder per test, so no settings file carries over from another test.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "shadowtrim-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Out = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    protected ShadowTrimPlugin Plugin;

    /// <summary>
    /// The plug-in's log lines also reach the console, so Out collects both them and what the
    /// console prints.
    /// </summary>
    protected Game() { Console.SetOut(Out); }

    protected string SettingsFile { get { return Path.Combine(Folder, "velvalor.shadowtrim.cfg"); } }

    protected void Start(bool world = true)
    {
        Plugin = Host.LoadPlugin(Folder);
        if (world) Host.EnterWorld();
        Frames(1);
    }

    protected static void Frames(float seconds)
    {
        // Each frame is 0.1 s, so 1 s gives 10 frames and 0.2 s gives 2.
        for (int i = 0; i < Math.Round(seconds * 10); i++) Engine.Frame(0.1f);
    }

    // A line typed into the console, and what it printed.
    protected string Say(string line)
    {
        // Only the text printed after this point is returned.
        int from = Out.GetStringBuilder().Length;
        new Terminal().Run(line);
        return Out.ToString().Substring(from);
    }

    /// <summary>
    /// Bind gives back the entry the plug-in already bound, so the default and description here do
    /// not matter. The section must match exactly, numbered prefix included.
    /// </summary>
    protected ConfigEntry<T> Setting<T>(string section, string key) { return Plugin.Config.Bind(section, key, default(T), ""); }

    protected static float[] Sun { get { return EnvMan.instance.m_dirLight.layerShadowCullDistances; } }

    // 32 layer distances: 0 but for the named layers, given as name, metres, name, metres...
    protected static float[] Layers(params object[] pairs)
    {
        float[] d = new float[32];
        // Unity's NameToLayer gives -1 for an unknown name, so every name given must be a layer in
        // the host.
        for (int i = 0; i < pairs.Length; i += 2) d[LayerMask.NameToLayer((string)pairs[i])] = Convert.ToSingle(pairs[i + 1]);
        return d;
    }

    protected static ShadowCastingMode Mode(string name)
    {
        foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            if (r.gameObject.name == name || r.gameObject.name == name + " mesh") return r.shadowCastingMode;
        throw new ArgumentException("no renderer " + name);
    }

    public void Dispose()
    {
        if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
        foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(go);
        Console.SetOut(_console);
        // The folder exists only if something wrote to it.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
