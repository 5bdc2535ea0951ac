// The example host: it plays the part of BepInEx (it loads the plug-in) and of Valheim (a small world, its
// frames and its console), and no more. Start it with `dotnet run --project example`.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using ShadowTrim;
using UnityEngine;
using UnityEngine.Rendering;

public static class Host
{
    // As BepInEx's chainloader does: the plug-in on a GameObject of its own.
    public static ShadowTrimPlugin LoadPlugin(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        return new GameObject("BepInEx_Manager").AddComponent<ShadowTrimPlugin>();
    }

    // What the game builds when a world is entered.
    public static void EnterWorld()
    {
        QualitySettings.shadowDistance = 80;   // the game's Graphics settings
        new GameObject("_GameMain").AddComponent<EnvMan>().m_dirLight = new GameObject("Sun").AddComponent<Light>();
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0, 2, 0);
        LoadTile(new Vector3(0, 0, 0));
        new GameObject("Terrain streaming").AddComponent<LateTile>();

        Build("wood_floor", "piece", new Vector3(4, 0.1f, 6), new Vector3(2, 0.2f, 2));
        Piece floor = Build("wood_floor (2)", "piece", new Vector3(6, 0.1f, 6), new Vector3(2, 0.2f, 2));
        MeshRenderer proxy = Thing<MeshRenderer>("shadow proxy", "piece", new Vector3(6, 0.1f, 6), new Vector3(2, 0.2f, 2));
        proxy.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        proxy.transform.parent = floor.transform;
        Build("path_stone", "piece", new Vector3(-4, 0.05f, 3), new Vector3(1, 0.1f, 1));
        Build("rug", "piece_nonsolid", new Vector3(5, 0.02f, -5), new Vector3(2, 0.04f, 3));
        Build("floor over the dip", "piece", new Vector3(20, 0.1f, 0), new Vector3(2, 0.2f, 2));
        Build("wall", "piece", new Vector3(8, 1, 10), new Vector3(2, 2, 0.2f));
        Build("ghost", "piece", new Vector3(-6, 0.1f, -6), new Vector3(2, 0.2f, 2)).GetComponent<ZNetView>().m_registered = false;
        Build("far floor", "piece", new Vector3(70, 0.1f, 0), new Vector3(2, 0.2f, 2));   // on the tile that loads later

        // World objects from a few metres to past the shadow distance.
        for (int i = 0; i < 9; i++)
        {
            float d = 5 + 12 * i;
            Thing<MeshRenderer>(i % 2 == 0 ? "bush" : "branch", "Default_small", new Vector3(-d, 0.5f, -2), new Vector3(1, 1, 1));
            if (i % 2 == 1) continue;
            Thing<MeshRenderer>("dropped item", "item", new Vector3(-2, 0.2f, -d), new Vector3(0.4f, 0.4f, 0.4f));
            Thing<MeshRenderer>("rock", "static_solid", new Vector3(2, 1, -d), new Vector3(3, 2, 3));
        }
        Thing<SkinnedMeshRenderer>("greyling", "character", new Vector3(-3, 1, 12), new Vector3(1, 2, 1));
    }

    // A 64 m terrain tile: flat ground at 0, with a dip 2 m deep around (20, 0).
    public static Heightmap LoadTile(Vector3 at)
    {
        Heightmap tile = Place("Heightmap", "terrain", at).AddComponent<Heightmap>();
        tile.m_heights = new float[17, 17];
        for (int i = 0; i <= 16; i++)
            for (int j = 0; j <= 16; j++)
            {
                float x = at.x - 32 + 4 * i, z = at.z - 32 + 4 * j;
                tile.m_heights[i, j] = Math.Abs(x - 20) <= 4 && Math.Abs(z) <= 4 ? -2 : 0;
            }
        return tile;
    }

    // A piece as the game makes it: Piece and ZNetView on the root, its mesh on a child.
    public static Piece Build(string name, string layer, Vector3 center, Vector3 size)
    {
        GameObject go = Place(name, layer, center);
        Piece piece = go.AddComponent<Piece>();
        go.AddComponent<ZNetView>();
        Thing<MeshRenderer>(name + " mesh", layer, center, size).transform.parent = go.transform;
        return piece;
    }

    public static T Thing<T>(string name, string layer, Vector3 center, Vector3 size) where T : Renderer, new()
    {
        T r = Place(name, layer, center).AddComponent<T>();
        r.bounds = new Bounds(center, size);
        return r;
    }

    private static GameObject Place(string name, string layer, Vector3 at)
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = at;
        return go;
    }

    // Frames in real time, about 60 a second; the lines typed on standard input go to the console between them.
    private static void Main()
    {
        ShadowTrimPlugin plugin = LoadPlugin(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        EnterWorld();
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        new Thread(delegate ()
        {
            string typedLine;
            while ((typedLine = Console.ReadLine()) != null) typed.Enqueue(typedLine);
            typed.Enqueue("quit");
        }) { IsBackground = true }.Start();

        Terminal console = new Terminal();
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            Engine.Frame((float)(now - last));
            last = now;
            string line;
            while (typed.TryDequeue(out line))
            {
                if (line.Trim() == "quit") { UnityEngine.Object.Destroy(plugin.gameObject); return; }
                console.Run(line);
            }
            Thread.Sleep(16);
        }
    }
}

// Streams in the tile east of the first one a few seconds after the world, as the game loads terrain.
public class LateTile : MonoBehaviour
{
    private float _at;

    private void Awake() { _at = Time.unscaledTime + 3; }

    private void Update()
    {
        if (Time.unscaledTime < _at) return;
        Host.LoadTile(new Vector3(64, 0, 0));
        Destroy(gameObject);
    }
}
