/*
 * Shortens how far shadows reach for chosen object layers on the sun's directional light, and
 * switches off the shadows of building pieces that lie flat on the ground. Update drives two
 * separate loops. UpdateLayers writes a 32-entry per-layer cull array onto the sun whenever a
 * setting changes or the sun object changes, and it checks for a changed sun every half second.
 * UpdateFlat works through a queue of pieces, filled by one sweep of the game's piece list and by
 * a postfix on Piece.Awake, and spends about a millisecond per frame judging them. For every
 * renderer it switches off, it records the old shadow mode in _changed so that mode can be put
 * back. Config changes only raise dirty flags, and the next Update does the work. A console
 * command toggles the plugin, prints a report, or starts a coroutine benchmark that alternates
 * both effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Profiling;

namespace ShadowTrim
{
    /// <summary>
    /// One MonoBehaviour holds all the state; the static Harmony patch classes below reach its
    /// queue and flat-piece set through Instance.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class ShadowTrimPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string Guid = "velvalor.shadowtrim";
        public const string Name = "ShadowTrim";
        public const string Version = "0.1.0";

        private const string SecGeneral  = "01 General";
        private const string SecDistance = "02 Shadow distance by layer";
        private const string SecFlat     = "03 Flat on the ground";

        // Shadow distance by object layer: object -> configured metres. 0 or less leaves that as the
        // game has it. Applied on the directional light; other shadow-casting lights are untouched.
        private ConfigEntry<bool>   _cfgEnabled;
        /// <summary>
        /// LayerSettings maps these four to the layers piece, piece_nonsolid, Default_small and
        /// item; _cfgOther adds further layers as text.
        /// </summary>
        private ConfigEntry<float>  _cfgBuildings, _cfgDecor, _cfgSmall, _cfgItems;
        private ConfigEntry<string> _cfgOther;

        // Small pieces lying flat on the ground: floors, path stones, rugs. They cast no shadow.
        private ConfigEntry<bool>  _cfgFlat;
        /// <summary>
        /// Look compares this with the box's underside minus the lowest of five ground samples: an
        /// underside at 10.2 over lowest ground at 10.0 gives 0.2, which is within 0.3, so the
        /// piece counts as lying on the ground.
        /// </summary>
        private ConfigEntry<float> _cfgFlatGap;   // lowest ground under it
        /// <summary>
        /// Look compares this with the box's top minus the highest ground sample: a top at 10.9
        /// over highest ground at 10.2 gives 0.7, which is above 0.6, so the piece keeps its
        /// shadow.
        /// </summary>
        private ConfigEntry<float> _cfgFlatTop;   // highest ground under it

        /// <summary>
        /// Keys are "other:" plus the entry and "layer:" plus the name, and the set is never
        /// cleared, so each distinct bad value warns at most once per session.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Holds one entry per Update section; after its first error a section still runs every
        /// frame but logs nothing more.
        /// </summary>
        private readonly HashSet<string> _failed = new HashSet<string>();

        /// <summary>
        /// Set in Awake; the Piece patches read it and do nothing while it is null.
        /// </summary>
        internal static ShadowTrimPlugin Instance;
        private Harmony _harmony;
        /// <summary>
        /// Pieces waiting for Look. They are consumed by advancing _queueCursor rather than by
        /// removing from the front, and the Awake postfix may append while the queue is being
        /// walked; the list is cleared only once it has been fully walked.
        /// </summary>
        private readonly List<Piece> _queue = new List<Piece>();
        /// <summary>
        /// Moved back into _queue at most once every two seconds.
        /// </summary>
        private readonly List<Piece> _later = new List<Piece>();  // ground not loaded yet
        /// <summary>
        /// One entry per renderer switched off, with its former mode, so RestoreFlat and FlipFlat
        /// can put it back; entries for destroyed renderers are pruned every 30 s and in
        /// FlatCounts.
        /// </summary>
        private readonly List<Changed> _changed = new List<Changed>();
        /// <summary>
        /// Instance IDs of pieces already switched off, so a piece queued twice (by the sweep and
        /// by the Awake postfix) is recorded only once.
        /// </summary>
        private readonly HashSet<int> _flatPieces = new HashSet<int>();
        /// <summary>
        /// Shared scratch buffer for Look, so no new list is allocated per piece; its contents are
        /// meaningful only during a single Look call.
        /// </summary>
        private static readonly List<MeshRenderer> s_renderers = new List<MeshRenderer>();
        private int _queueCursor;
        private float _nextLater;
        /// <summary>
        /// _flatOn is the state actually in force; _flatDirty asks the next UpdateFlat to re-read
        /// FlatWanted. It starts true, so the first Update sweeps every existing piece.
        /// </summary>
        private bool _flatOn;
        private bool _flatDirty = true;
        /// <summary>
        /// Next time UpdateFlat prunes destroyed renderers from _changed.
        /// </summary>
        private float _nextPrune;
        /// <summary>
        /// Times the per-frame budget of the flat-piece scan.
        /// </summary>
        private readonly Stopwatch _sw = new Stopwatch();

        /// <summary>
        /// The budget is checked before each Look, so one frame can run over it by the cost of a
        /// single piece.
        /// </summary>
        private const double FlatBudgetMs = 1;

        private Light _sun;                 // light we put the distances on
        /// <summary>
        /// EffectiveDistance and Status read this instead of the light; null means nothing is
        /// trimmed.
        /// </summary>
        private float[] _applied;           // distances written into it
        /// <summary>
        /// Until this time UpdateLayers skips checking whether the sun object has changed.
        /// </summary>
        private float _nextSunCheck;
        /// <summary>
        /// Starts true so the first Update writes the configured distances.
        /// </summary>
        private bool _layersDirty = true;

        // A preset fills in the distances; changing one of them by hand makes it Custom.
        private ConfigEntry<string> _cfgPreset;
        /// <summary>
        /// Set while ApplyPreset writes the distance entries, so their SettingChanged handlers do
        /// not flip the preset to Custom halfway through.
        /// </summary>
        private bool _applyingPreset;
        private const string PresetNormal = "Normal";
        private const string PresetLow = "Low";
        private const string PresetCustom = "Custom";

        /// <summary>
        /// One preset's distances; Other uses the same text form as OtherLayers.
        /// </summary>
        private sealed class PresetValues
        {
            public float Buildings, Decor, Small, Items;
            public string Other;
        }
        private static readonly PresetValues s_normal = new PresetValues { Buildings = 60, Decor = 40, Small = 30, Items = 25, Other = "" };
        // Low also trims rocks and the like (static_solid) and the catch-all 'Default' layer.
        private static readonly PresetValues s_low = new PresetValues { Buildings = 35, Decor = 25, Small = 20, Items = 15, Other = "static_solid=60,Default=60" };

        // The console command, and a benchmark behind it: five seconds with the game's shadows and
        // then five trimmed, eight phases, and the frame times of both in the log.
        private bool _benching;
        /// <summary>
        /// Eight phases of five seconds make 40 s. The first second of each phase is not counted,
        /// so frames from the switch itself stay out of the averages.
        /// </summary>
        private const float BenchPhase = 5f, BenchSettle = 1f;
        private const int BenchPhases = 8;

        /// <summary>
        /// Per-side totals: frames counted, unscaled seconds summed, and the profiler's caster
        /// count summed over the CasterFrames frames in which it was readable.
        /// </summary>
        private sealed class BenchSide { public double Frames, Seconds, Casters, CasterFrames; }

        /// <summary>
        /// A renderer switched off, and the mode it had before.
        /// </summary>
        private sealed class Changed
        {
            public Renderer R;
            public ShadowCastingMode Mode;
        }

        /// <summary>
        /// Even phases (0, 2, 4, 6) use the game's shadows and odd phases use the trimmed ones, so
        /// each side gets four phases.
        /// </summary>
        private IEnumerator Bench(Terminal term)
        {
            _benching = true;
            var on = new BenchSide();
            var off = new BenchSide();
            // If the recorder cannot be started it stays default and invalid, and the caster
            // counts are simply left out of the result.
            ProfilerRecorder casters = default;
            try { casters = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadow Casters Count", 1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached); } catch (Exception) { }

            // Read once at the start; if every distance is zero this is null, and ApplyBench then
            // clears the light in the trimmed phases too.
            float[] tweaked = Distances();
            try
            {
                for (int phase = 0; phase < BenchPhases; phase++)
                {
                    bool trim = phase % 2 == 1;
                    ApplyBench(trim, tweaked);
                    var side = trim ? on : off;
                    float start = Time.unscaledTime;
                    while (Time.unscaledTime - start < BenchPhase)
                    {
                        // Yields first, so unscaledDeltaTime is the length of the frame that has
                        // just finished.
                        yield return null;
                        if (Time.unscaledTime - start >= BenchSettle)
                        {
                            side.Frames++; side.Seconds += Time.unscaledDeltaTime;
                            if (casters.Valid) { side.Casters += casters.LastValue; side.CasterFrames++; }
                        }
                    }
                }
            }
            finally
            {
                // Puts the flat pieces back to what _flatOn says. Marking the layers dirty with
                // _sun cleared makes the next UpdateLayers rewrite the configured distances onto
                // the current sun.
                if (casters.Valid) casters.Dispose();
                FlipFlat(_flatOn);
                _layersDirty = true; _sun = null; _benching = false;
            }

            string text = "ShadowTrim benchmark:\n" +
                          BenchLine("game's shadows", off) + "\n" +
                          BenchLine("ShadowTrim", on);
            if (off.Frames > 0 && on.Frames > 0)
            {
                // Average milliseconds per frame; for example 16 s over 800 frames is 20 ms, and
                // 16 s over 1000 frames is 16 ms, which prints "-4.00 ms (20.0% faster)".
                double msOff = off.Seconds / off.Frames * 1000, msOn = on.Seconds / on.Frames * 1000;
                text += "\nFrame time " + (msOff - msOn >= 0 ? "-" : "+") + Math.Abs(msOff - msOn).ToString("0.00") + " ms (" +
                        ((msOff - msOn) / msOff * 100).ToString("0.0") + "% faster)";
            }
            // The log gets the result on one line; the console gets the multi-line form.
            Log(text.Replace("\n", " | "));
            if (term != null) term.AddString(text);
        }

        private static string BenchLine(string name, BenchSide s)
        {
            if (s.Frames <= 0) return "  " + name + ": no frames";
            // 16 s over 960 frames is 16.67 ms, shown as 60 fps.
            double ms = s.Seconds / s.Frames * 1000;
            string line = "  " + name + ": " + ms.ToString("0.00") + " ms (" + (1000 / ms).ToString("0") + " fps)";
            if (s.CasterFrames > 0) line += ", " + (s.Casters / s.CasterFrames).ToString("0") + " shadow casters";
            return line;
        }

        // One phase, for the benchmark: the tweaked distances or the game's own.
        private void ApplyBench(bool trim, float[] trimmed)
        {
            // The light is written directly, not through UpdateLayers.
            Light sun = Sun;
            if (sun != null)
            {
                if (trim && trimmed != null) sun.layerShadowCullDistances = trimmed;
                else Clear(sun);
            }
            // Because _sun and _applied now match, UpdateLayers sees no change and leaves this
            // phase's array in place, and EffectiveDistance reports the phase's distances.
            _sun = sun; _applied = trim ? trimmed : null;
            // Switches only the renderers already recorded in _changed; no new pieces are judged
            // by this.
            FlipFlat(trim);
        }

        private void RegisterCommands()
        {
            // The delegate passes every invocation on to RunCommand with its arguments.
            new Terminal.ConsoleCommand("shadowtrim", "ShadowTrim. 'shadowtrim' switches it on and off to compare; 'shadowtrim status' counts the shadows around you; 'shadowtrim bench' measures the gain where you stand", delegate (Terminal.ConsoleEventArgs args) { RunCommand(args); });
        }

        private static void Say(Terminal.ConsoleEventArgs args, string text)
        {
            // If there is no context, the text is dropped without any error.
            if (args != null && args.Context != null) args.Context.AddString(text);
        }

        private void RunCommand(Terminal.ConsoleEventArgs args)
        {
            try
            {
                // No argument gives an empty string, which toggles the plugin; matching ignores
                // case.
                string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                if (sub == "status") { Say(args, Status()); return; }
                if (sub == "bench") { StartBench(args); return; }
                if (sub == "on" || sub == "off" || sub == "")
                {
                    bool on = sub == "" ? !_cfgEnabled.Value : sub == "on";
                    // Setting Value raises SettingChanged, which marks both the layers and the
                    // flat pieces dirty, so the change takes effect on the next Update.
                    _cfgEnabled.Value = on;
                    Say(args, "ShadowTrim " + (on ? "on" : "off") + ". 'shadowtrim status' counts the shadows around you.");
                    return;
                }
                Say(args, "shadowtrim [on|off|status|bench]");
            }
            catch (Exception e) { Say(args, "shadowtrim failed: " + e.Message); }
        }

        private void StartBench(Terminal.ConsoleEventArgs args)
        {
            // Only one benchmark may run, since two would switch the same light and renderers
            // against each other.
            if (_benching) { Say(args, "A benchmark is already running."); return; }
            // Sun is null when EnvMan.instance or its m_dirLight is null.
            if (Sun == null) { Say(args, "No sun here (indoors or in a dungeon); nothing to measure."); return; }
            // The context is kept so the coroutine can print its result when it finishes.
            var term = args != null ? args.Context : null;
            Say(args, "ShadowTrim benchmark: " + (BenchPhases * BenchPhase).ToString("0") + " s, switching every " + BenchPhase.ToString("0") + " s. Stand still and keep the camera where it is.");
            StartCoroutine(Bench(term));
        }

        private string Status()
        {
            StringBuilder s = new StringBuilder();
            Light sun = Sun;
            s.Append("ShadowTrim ").Append(Version).Append(Active ? ": on" : ": off")
             .Append(", the game's shadow distance ").Append(QualitySettings.shadowDistance.ToString("0")).Append(" m")
             .Append(sun == null ? ", no sun here" : "").Append('\n');

            Camera cam = Camera.main;
            if (cam == null) { s.Append("No camera."); return s.ToString(); }
            Vector3 at = cam.transform.position;
            float cull = QualitySettings.shadowDistance;

            // Shadow-casting objects within the game's shadow distance of the camera, tallied by the
            // layer they are on, and how many of them are past their layer's distance.
            Dictionary<int, LayerCount> byLayer = new Dictionary<int, LayerCount>();
            int near = 0, trimmed = 0;
            // Finds every Renderer in the scene, so this report costs a full scan each time it is
            // asked for.
            foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Only mesh and skinned mesh renderers are counted; other kinds of renderer are
                // skipped.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (r.shadowCastingMode == ShadowCastingMode.Off) continue;
                // Measured from the camera to the centre of the renderer's bounds.
                float d = Vector3.Distance(at, r.bounds.center);
                if (d > cull) continue;
                int layer = r.gameObject.layer;
                LayerCount lc;
                if (!byLayer.TryGetValue(layer, out lc)) byLayer[layer] = lc = new LayerCount();
                lc.Casting++; near++;
                // Counted only while active; EffectiveDistance reads _applied, so the count
                // follows whatever is actually on the light.
                if (Active && d > EffectiveDistance(layer)) { lc.Trimmed++; trimmed++; }
            }

            s.Append("Shadow casters within ").Append(cull.ToString("0")).Append(" m: ").Append(near);
            if (Active) s.Append(", of them past their layer's distance (no shadow): ").Append(trimmed);
            s.Append('\n');

            // One line per layer, most casters first, with its distance where it is nearer than the game's.
            List<KeyValuePair<int, LayerCount>> list = new List<KeyValuePair<int, LayerCount>>(byLayer);
            list.Sort(delegate (KeyValuePair<int, LayerCount> a, KeyValuePair<int, LayerCount> b)
            {
                // b before a sorts the layers by caster count, most first.
                return b.Value.Casting.CompareTo(a.Value.Casting);
            });
            foreach (KeyValuePair<int, LayerCount> kv in list)
            {
                string name = LayerMask.LayerToName(kv.Key);
                // A layer without a name is shown by its number.
                if (string.IsNullOrEmpty(name)) name = "layer " + kv.Key;
                s.Append("  ").Append(name).Append(": ").Append(kv.Value.Casting);
                float d = EffectiveDistance(kv.Key);
                // A layer's own distance is shown only where it is nearer than the game's shadow
                // distance.
                if (Active && d < cull) s.Append(", shadow to ").Append(d.ToString("0")).Append(" m, ")
                        .Append(kv.Value.Trimmed).Append(" past it");
                s.Append('\n');
            }

            int pieces, renderers;
            FlatCounts(out pieces, out renderers);
            s.Append("Flat on the ground: ").Append(_flatOn ? pieces + " pieces (" + renderers + " renderers) cast no shadow" : "off");
            // Still to look at means the unread tail of _queue plus the pieces waiting in _later.
            if (_flatOn && _queue.Count - _queueCursor + _later.Count > 0)
                s.Append(", ").Append(_queue.Count - _queueCursor + _later.Count).Append(" still to look at");
            return s.ToString();
        }

        // ----------------------------------------------------------------- config

        private void BindConfig()
        {
            // Off: every shadow as the game has it. The console asks as well ('shadowtrim off').
            _cfgEnabled = Config.Bind(SecGeneral, "Enabled", true,
                "Off: every shadow as in the game. The console command 'shadowtrim' switches it too, to compare on the spot.");

            // The game's shadows are cut off at QualitySettings.shadowDistance (Graphics settings).
            // This gives each kind of object its own, nearer cut-off. 0 or less = the game's own.
            _cfgBuildings = Config.Bind(SecDistance, "Buildings", s_normal.Buildings,
                "Building pieces (layer 'piece'): walls, floors, roofs, beams, stations. Metres from the camera; " +
                "0 = the game's own shadow distance (Graphics settings). The object is still drawn and still " +
                "darkened by other shadows - only its own shadow ends there.");
            _cfgDecor = Config.Bind(SecDistance, "Decor", s_normal.Decor,
                "Pieces you can walk through (layer 'piece_nonsolid'): banners, rugs, item stands, small decor. Metres " +
                "from the camera; 0 = the game's own shadow distance (Graphics settings). The object is still drawn and still " +
                "darkened by other shadows - only its own shadow ends there.");
            _cfgSmall = Config.Bind(SecDistance, "SmallObjects", s_normal.Small,
                "Small world objects (layer 'Default_small'): bushes, pickables, small stones and branches. Metres from " +
                "the camera; 0 = the game's own shadow distance (Graphics settings). The object is still drawn and still " +
                "darkened by other shadows - only its own shadow ends there.");
            _cfgItems = Config.Bind(SecDistance, "Items", s_normal.Items,
                "Dropped items and floating logs (layer 'item'). Metres from the camera; 0 = the game's own shadow " +
                "distance (Graphics settings). The object is still drawn and still darkened by other shadows - only its " +
                "own shadow ends there.");
            _cfgOther = Config.Bind(SecDistance, "OtherLayers", s_normal.Other, "Any other layer, as layer=metres separated by commas, " +
                "e.g. static_solid=80,character=50. 'shadowtrim status' lists the layers that cast shadows around you and how many objects each has.");

            // A small piece lying flat on the ground casts its shadow into the ground right under it,
            // where it cannot be seen.
            _cfgFlat = Config.Bind(SecFlat, "Enabled", true,
                "Pieces lying flat on the ground (floors, path stones, rugs) stop casting a shadow: it falls " +
                "into the ground right under them and cannot be seen anyway.");
            _cfgFlatGap = Config.Bind(SecFlat, "MaxGapBelow", 0.3f,
                "How far above the lowest ground under it a piece's underside may be and still count as " +
                "lying on the ground, in metres. A floor over a dip or on posts is left alone.");
            _cfgFlatTop = Config.Bind(SecFlat, "MaxHeightAbove", 0.6f,
                "How far above the highest ground under it a piece's top may reach, in metres. Taller " +
                "pieces cast a visible shadow beside themselves and are left alone.");

            // These handlers only raise flags; Update does the work, so several changes in a row
            // cost a single rebuild.
            _cfgEnabled.SettingChanged += delegate { _layersDirty = true; _flatDirty = true; };
            _cfgBuildings.SettingChanged += delegate { _layersDirty = true; };
            _cfgDecor.SettingChanged += delegate { _layersDirty = true; };
            _cfgSmall.SettingChanged += delegate { _layersDirty = true; };
            _cfgItems.SettingChanged += delegate { _layersDirty = true; };
            _cfgOther.SettingChanged += delegate { _layersDirty = true; };
            _cfgFlat.SettingChanged += delegate { _flatDirty = true; };
            _cfgFlatGap.SettingChanged += delegate { _flatDirty = true; };
            _cfgFlatTop.SettingChanged += delegate { _flatDirty = true; };

            // Must come after the distance entries are bound, because it reads them and adds its
            // own handlers to them.
            BindPreset();
        }

        // The distances above by layer name, together with those from OtherLayers.
        private Dictionary<string, float> LayerSettings()
        {
            // Keys ignore case, and the OtherLayers entries are added after the four named ones,
            // so an entry such as "piece=20" overrides Buildings.
            Dictionary<string, float> d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            d["piece"]       = _cfgBuildings.Value;
            d["piece_nonsolid"] = _cfgDecor.Value;
            d["Default_small"] = _cfgSmall.Value;
            d["item"]        = _cfgItems.Value;
            // Entries may be separated by commas or semicolons; empty ones are skipped.
            foreach (string p in (_cfgOther.Value ?? "").Split(',', ';'))
            {
                string pair = p.Trim();
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                float metres;
                // An index of zero or less means there is no '=' or no name before it. Invariant
                // culture makes '.' the decimal mark, so "static_solid=60" gives the key
                // static_solid with 60.
                if (eq <= 0 || !float.TryParse(pair.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out metres))
                { WarnOnce("other:" + pair, "OtherLayers: '" + pair + "' is not layer=metres; ignored."); continue; }
                // When a layer appears twice, the later entry wins.
                d[pair.Substring(0, eq).Trim()] = metres;
            }
            return d;
        }

        private void WarnOnce(string key, string text)
        {
            if (_warned.Add(key)) Warn(text);  // a bad value, logged once
        }

        // ------------------------------------------------------------ lifecycle

        private void Awake()
        {
            // Set before patching, so the Piece postfixes can already find the plugin.
            Instance = this;
            BindConfig();
            _harmony = new Harmony(Guid);
            // Applies the nested [HarmonyPatch] classes in this assembly.
            _harmony.PatchAll(typeof(ShadowTrimPlugin).Assembly);
            RegisterCommands();
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            // The light and the renderers are restored before unpatching; all three steps share
            // one try, so a failure skips the steps after it.
            try { RestoreLayers(); RestoreFlat(); if (_harmony != null) _harmony.UnpatchSelf(); }
            catch (Exception e) { Logger.LogWarning("OnDestroy: " + e.Message); }
        }

        private void Update()
        {
            // Separate try blocks, so an error in one loop does not stop the other.
            try { UpdateLayers(); }
            catch (Exception e) { Fail("layers", e); }
            try { UpdateFlat(); }
            catch (Exception e) { Fail("flat pieces", e); }
        }

        // An error in the game's update loop is logged once, not once a frame.
        private void Fail(string where, Exception e)
        {
            if (_failed.Add(where)) Logger.LogError(where + ": " + e);
        }

        internal void Log(string s)  { Logger.LogInfo(s); }
        internal void Warn(string s) { Logger.LogWarning(s); }

        // ----------------------------------------------------------- flat pieces

        private bool FlatWanted { get { return Active && _cfgFlat.Value; } }

        private void UpdateFlat()
        {
            // Every 30 s, entries for destroyed renderers are dropped.
            if (Time.unscaledTime >= _nextPrune)
            {
                _nextPrune = Time.unscaledTime + 30f;
                _changed.RemoveAll(delegate (Changed ch) { return ch.R == null; });
            }
            // Any flat setting change rebuilds from scratch: every renderer is restored, then all
            // pieces are queued again if the feature is still wanted, so a new MaxGapBelow
            // re-judges every piece.
            if (_flatDirty)
            {
                _flatDirty = false;
                RestoreFlat();
                _flatOn = FlatWanted;
                if (_flatOn) QueueAll();
            }

            if (!_flatOn) return;

            // Pieces whose ground was not loaded get another try at most every two seconds.
            if (_later.Count > 0 && Time.unscaledTime >= _nextLater)
            {
                _nextLater = Time.unscaledTime + 2f;
                _queue.AddRange(_later);
                _later.Clear();
            }
            // Nothing left to look at; the list is cleared so it does not keep growing.
            if (_queueCursor >= _queue.Count)
            {
                if (_queue.Count > 0) { _queue.Clear(); _queueCursor = 0; }
                return;
            }

            _sw.Reset(); _sw.Start();
            // Looks at pieces until the queue is empty or about a millisecond has passed; whatever
            // is left carries over to the next frame through _queueCursor.
            while (_queueCursor < _queue.Count && _sw.Elapsed.TotalMilliseconds < FlatBudgetMs)
                Look(_queue[_queueCursor++]);

            if (_queueCursor >= _queue.Count) { _queue.Clear(); _queueCursor = 0; }
        }

        // Every piece the game has already placed, from the game's own private list of them.
        private void QueueAll()
        {
            // Reads a private static list through reflection; if the field is missing or has
            // another type, nothing is queued and only pieces that wake later are judged.
            FieldInfo f = AccessTools.Field(typeof(Piece), "s_allPieces");
            List<Piece> all = f != null ? f.GetValue(null) as List<Piece> : null;
            if (all != null) _queue.AddRange(all);
        }

        private void Look(Piece piece)
        {
            // Unity's null check also catches pieces destroyed while they were waiting in the
            // queue.
            if (piece == null) return;
            ZNetView netView = piece.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;  // not ours to judge
            // Pieces already switched off are skipped.
            if (_flatPieces.Contains(piece.GetInstanceID())) return;

            s_renderers.Clear();
            // Includes inactive children; they are left out of the box below but switched off with
            // the rest at the end.
            piece.GetComponentsInChildren(true, s_renderers);

            bool any = false;
            // The box is the union of the bounds of the enabled, shadow-casting renderers.
            Bounds box = default(Bounds);
            for (int i = 0; i < s_renderers.Count; i++)
            {
                MeshRenderer r = s_renderers[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r.shadowCastingMode == ShadowCastingMode.Off) continue;
                if (!any) { box = r.bounds; any = true; }
                else box.Encapsulate(r.bounds);
            }
            // A piece with nothing casting is not marked, so it is judged again if it is queued
            // again.
            if (!any) return;

            float gMin = float.MaxValue, gMax = float.MinValue;
            Vector3 c = box.center, x = box.extents;
            // Samples the ground at the centre and the four corners of the box's footprint; the
            // first unloaded sample stops the chain and the piece waits in _later.
            if (!(Ground(c.x, c.z, ref gMin, ref gMax)
                  && Ground(c.x - x.x, c.z - x.z, ref gMin, ref gMax)
                  && Ground(c.x + x.x, c.z - x.z, ref gMin, ref gMax)
                  && Ground(c.x - x.x, c.z + x.z, ref gMin, ref gMax)
                  && Ground(c.x + x.x, c.z + x.z, ref gMin, ref gMax)))
            { _later.Add(piece); return; }

            if (box.min.y - gMin > _cfgFlatGap.Value) return;
            if (box.max.y - gMax > _cfgFlatTop.Value) return;

            for (int i = 0; i < s_renderers.Count; i++)
            {
                MeshRenderer r = s_renderers[i];
                if (r == null) continue;
                // Renderers already off need nothing; those set to ShadowsOnly are left as they
                // are.
                if (r.shadowCastingMode == ShadowCastingMode.Off || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                // The old mode is recorded before it is overwritten, so it can be restored.
                _changed.Add(new Changed { R = r, Mode = r.shadowCastingMode });
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            // The piece is marked only after its renderers have been switched.
            _flatPieces.Add(piece.GetInstanceID());
        }

        // Height of the ground at a point, widening the lowest and highest seen so far. False where
        // the ground there is not loaded yet.
        private static bool Ground(float x, float z, ref float gMin, ref float gMax)
        {
            float h;
            // gMin and gMax start at MaxValue and MinValue, so the first sample sets both of them.
            if (!Heightmap.GetHeight(new Vector3(x, 0, z), out h)) return false;
            if (h < gMin) gMin = h;
            if (h > gMax) gMax = h;
            return true;
        }

        private void RestoreFlat()
        {
            for (int i = 0; i < _changed.Count; i++)
            {
                Changed ch = _changed[i];
                // A mode is restored only where it is still Off, so a mode that changed since is
                // not overwritten.
                if (ch.R != null && ch.R.shadowCastingMode == ShadowCastingMode.Off)
                    ch.R.shadowCastingMode = ch.Mode;
            }
            // Also empties the queues and resets the cursor, so nothing pending carries over into
            // the next sweep.
            _changed.Clear(); _flatPieces.Clear(); _queue.Clear(); _later.Clear(); _queueCursor = 0;
        }

        // Turns the shadows of the flat pieces found so far off, or back to what they had, keeping the list.
        private void FlipFlat(bool off)
        {
            // Unlike RestoreFlat, this keeps the list and writes each mode whatever it currently
            // is; the benchmark uses it to switch back and forth.
            for (int i = 0; i < _changed.Count; i++)
            {
                Changed ch = _changed[i];
                if (ch.R != null)
                    ch.R.shadowCastingMode = off ? ShadowCastingMode.Off : ch.Mode;
            }
        }

        private void FlatCounts(out int pieces, out int renderers)
        {
            // Destroyed renderers are dropped first, so the counts and the parent lookups touch
            // only live ones.
            _changed.RemoveAll(delegate (Changed ch) { return ch.R == null; });
            renderers = _changed.Count;
            HashSet<int> ids = new HashSet<int>();
            for (int i = 0; i < _changed.Count; i++)
            {
                // Renderers are counted per piece through their parent Piece's instance ID, so a
                // piece with several renderers counts once.
                Piece p = _changed[i].R.GetComponentInParent<Piece>();
                if (p != null) ids.Add(p.GetInstanceID());
            }
            pieces = ids.Count;
        }

        // --------------------------------------------- shadow distance by layer

        private bool Active { get { return _cfgEnabled != null && _cfgEnabled.Value; } }

        // The sun is an EnvMan field.
        private Light Sun { get { EnvMan env = EnvMan.instance; return env != null ? env.m_dirLight : null; } }

        private void UpdateLayers()
        {
            // Returns early when nothing is dirty and the half-second sun check is not yet due.
            if (!_layersDirty && Time.unscaledTime < _nextSunCheck) return;
            _nextSunCheck = Time.unscaledTime + 0.5f;

            Light sun = Sun;
            if (!_layersDirty && sun == _sun) return;   // nothing that would change what we apply

            _layersDirty = false;

            // A light we put it on that is no longer the game's sun gets the game's own distances back.
            if (_sun != null && _sun != sun) Clear(_sun);
            // A light that is no longer the game's sun has just been given its zero array back.
            _sun = sun;

            if (sun == null) { _applied = null; return; }

            // A disabled plugin, or settings that are all zero, give null, and the light is then
            // cleared.
            float[] d = Active ? Distances() : null;
            if (d == null) { Clear(sun); _applied = null; return; }

            // The same array is stored in _applied, which EffectiveDistance reads.
            sun.layerShadowCullDistances = d;
            _applied = d;
        }

        // What the settings say about the directional light, per Unity layer, or null when there is
        // nothing to change.
        private float[] Distances()
        {
            // One slot per Unity layer (32 of them); 0 leaves a layer at the game's distance. For
            // example Buildings 60 puts 60 at the index of the 'piece' layer.
            float[] arr = new float[32];
            bool any = false;
            foreach (KeyValuePair<string, float> kv in LayerSettings())
            {
                int layer = LayerMask.NameToLayer(kv.Key);
                // An unknown layer name is warned about once and then skipped.
                if (layer < 0) { WarnOnce("layer:" + kv.Key, "There is no layer '" + kv.Key + "' in this game; its distance is ignored."); continue; }
                // Negative values and NaN become 0, the game's own distance.
                float m = kv.Value; if (m < 0 || float.IsNaN(m)) m = 0;
                arr[layer] = m;
                if (m > 0) any = true;
            }
            // Null when nothing is above zero, so the caller clears the light instead of writing
            // an array that does nothing.
            return any ? arr : null;
        }

        // 0 everywhere: nothing on this light is cut off before the game's own distance.
        private static void Clear(Light l)
        {
            if (l != null) l.layerShadowCullDistances = new float[32];
        }

        private void RestoreLayers()
        {
            // Gives the light back its zero array and forgets it, so nothing is reported as
            // trimmed.
            if (_sun != null) Clear(_sun);
            _sun = null; _applied = null;
        }

        // Where a layer's shadows actually end: the nearer of that layer and the game's own distance.
        private float EffectiveDistance(int layer)
        {
            // Example: with a game distance of 80, a layer set to 35 gives 35, a layer at 0 gives
            // 80, and a layer set to 100 still gives 80.
            float game = QualitySettings.shadowDistance;
            if (_applied == null || layer < 0 || layer >= _applied.Length) return game;
            float d = _applied[layer];
            return d > 0 ? Mathf.Min(game, d) : game;
        }

        /// <summary>
        /// Per-layer tallies used by Status.
        /// </summary>
        private sealed class LayerCount { public int Casting, Trimmed; }

        private void BindPreset()
        {
            _cfgPreset = Config.Bind(SecGeneral, "Preset", PresetNormal, new ConfigDescription(
                "Normal: the defaults (buildings 60 m, decor 40, small objects 30, items 25). Low: for weak PCs " +
                "(buildings 35 m, decor 25, small objects 20, items 15, rocks and other objects 60) - " +
                "shadows appear closer, there are fewer of them. Custom: the distances below as you set them; " +
                "changing any of them switches to Custom by itself.",
                new AcceptableValueList<string>(PresetNormal, PresetLow, PresetCustom)));

            // Stored distances that differ from the stored preset make it Custom.
            PresetValues current = PresetFor(_cfgPreset.Value);
            // At load, distances that no longer match the stored preset switch it to Custom; a
            // stored Custom value gives null here and stays as it is.
            if (current != null && !Matches(current)) _cfgPreset.Value = PresetCustom;

            _cfgPreset.SettingChanged += delegate { ApplyPreset(); };
            EventHandler distanceChanged = delegate
            {
                // Writes made by ApplyPreset are ignored here.
                if (_applyingPreset) return;
                PresetValues p = PresetFor(_cfgPreset.Value);
                // Setting Custom raises ApplyPreset, which finds no preset for Custom and returns
                // without writing anything.
                if (p != null && !Matches(p)) _cfgPreset.Value = PresetCustom;
            };
            _cfgBuildings.SettingChanged += distanceChanged; _cfgDecor.SettingChanged += distanceChanged;
            _cfgSmall.SettingChanged += distanceChanged;     _cfgItems.SettingChanged += distanceChanged;
            _cfgOther.SettingChanged += distanceChanged;
        }

        private static PresetValues PresetFor(string name)
        {
            // Names match without regard to case; any value other than Normal or Low counts as
            // Custom.
            if (string.Equals(name, PresetNormal, StringComparison.OrdinalIgnoreCase)) return s_normal;
            if (string.Equals(name, PresetLow, StringComparison.OrdinalIgnoreCase)) return s_low;
            return null;   // Custom
        }

        private bool Matches(PresetValues p)
        {
            // Floats are compared exactly; Other is compared with spaces removed and case ignored,
            // so "static_solid=60, Default=60" matches Low.
            return _cfgBuildings.Value == p.Buildings && _cfgDecor.Value == p.Decor
                && _cfgSmall.Value == p.Small && _cfgItems.Value == p.Items
                && string.Equals((_cfgOther.Value ?? "").Replace(" ", ""), p.Other, StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyPreset()
        {
            PresetValues p = PresetFor(_cfgPreset.Value);
            // When the distances already match the preset, nothing is written and no handlers
            // fire.
            if (p == null || Matches(p)) return;

            _applyingPreset = true;
            try
            {
                _cfgBuildings.Value = p.Buildings;
                _cfgDecor.Value = p.Decor;
                _cfgSmall.Value = p.Small;
                _cfgItems.Value = p.Items;
                // Each assignment raises that entry's handlers: the layers are marked dirty, and
                // distanceChanged returns at once because _applyingPreset is set.
                _cfgOther.Value = p.Other;
            }
            finally { _applyingPreset = false; }
            _layersDirty = true;
        }

        // --------------------------------------------- flat pieces: Harmony patches

        [HarmonyPatch(typeof(Piece), "Awake")]
        private static class Piece_Awake_Patch
        {
            /// <summary>
            /// Queues a piece only while the flat feature is on; pieces that wake while it is off
            /// are picked up by QueueAll when it is turned on.
            /// </summary>
            private static void Postfix(Piece __instance)
            {
                ShadowTrimPlugin p = ShadowTrimPlugin.Instance;
                if (p != null && p._flatOn && __instance != null) p._queue.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Piece), "OnDestroy")]
        private static class Piece_OnDestroy_Patch
        {
            private static void Postfix(Piece __instance)
            {
                ShadowTrimPlugin p = ShadowTrimPlugin.Instance;
                // Forgets a destroyed piece's ID so the set does not grow; its renderers' entries
                // in _changed are pruned separately once they read as null.
                if (p != null && __instance != null) p._flatPieces.Remove(__instance.GetInstanceID());
            }
        }
    }
}
