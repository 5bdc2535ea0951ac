/*
 * Checks the ShadowTrim plug-in from outside: through the host's world, its settings file, its
 * console command and the log. Each class builds on Game, so every test gets its own plug-in and
 * settings folder. Frames advance time in 0.1 s steps, so a value set by hand reaches the sun or a
 * renderer only after a frame. The expected numbers come from the objects that Host.EnterWorld
 * places.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class StartTests : Game
{
    [Fact]
    public void LoadsWritesItsSettingsAndAnswersItsCommand()
    {
        Start(world: false);
        Assert.Contains("[Info   :ShadowTrim] ShadowTrim 0.1.0 loaded.", Out.ToString());
        string file = File.ReadAllText(SettingsFile);
        foreach (string line in new[] { "[01 General]", "Enabled = true", "Preset = Normal", "[02 Shadow distance by layer]",
                                        "Buildings = 60", "OtherLayers = ", "[03 Flat on the ground]", "MaxGapBelow = 0.3" })
            Assert.Contains(line + "\n", file);
        Assert.Equal("shadowtrim [on|off|status|bench]\n", Say("shadowtrim help"));
    }
}

public class LayerTests : Game
{
    [Fact]
    public void EachLayersDistanceGoesOnTheSunAndMovesToANewSun()
    {
        Start();
        // The Normal preset fills these four layers; every other layer stays at 0.
        Assert.Equal(Layers("piece", 60, "piece_nonsolid", 40, "Default_small", 30, "item", 25), Sun);

        Setting<string>(Distance, "OtherLayers").Value = "static_solid=80, character=50";
        Frames(1);
        float[] all = Layers("piece", 60, "piece_nonsolid", 40, "Default_small", 30, "item", 25, "static_solid", 80, "character", 50);
        Assert.Equal(all, Sun);

        // A new sun under EnvMan must get every distance, and the old light must be left at all
        // zeros.
        Light old = EnvMan.instance.m_dirLight;
        EnvMan.instance.m_dirLight = new GameObject("New sun").AddComponent<Light>();
        Frames(1);
        Assert.Equal(new float[32], old.layerShadowCullDistances);
        Assert.Equal(all, Sun);
    }

    [Fact]
    public void OnAndOffSwitchTheDistancesAndTheChoiceIsSaved()
    {
        Start();
        float[] trimmed = Sun;
        Assert.StartsWith("ShadowTrim off.", Say("shadowtrim off"));
        Frames(1);
        Assert.Equal(new float[32], Sun);
        Say("shadowtrim on");
        Frames(1);
        Assert.Equal(trimmed, Sun);
        // With no argument the command toggles: it was on, so this turns it off.
        Say("shadowtrim");
        Frames(1);
        Assert.Equal(new float[32], Sun);

        UnityEngine.Object.Destroy(Plugin.gameObject);
        // Same folder, so the reloaded plug-in reads the Enabled = false that the off command
        // stored.
        Start(world: false);
        Assert.False(Setting<bool>(General, "Enabled").Value);
    }

    [Fact]
    public void APresetFillsTheDistancesAndAChangeByHandMakesItCustom()
    {
        Start();
        var preset = Setting<string>(General, "Preset");
        preset.Value = "Low";
        Frames(1);
        Assert.Equal(Layers("piece", 35, "piece_nonsolid", 25, "Default_small", 20, "item", 15, "static_solid", 60, "Default", 60), Sun);
        Setting<float>(Distance, "Buildings").Value = 50;
        // Low has Buildings at 35, so 50 no longer matches and Preset turns to Custom with no
        // frame in between.
        Assert.Equal("Custom", preset.Value);
    }

    [Fact]
    public void StoredDistancesThatDifferFromTheStoredPresetStartAsCustom()
    {
        Directory.CreateDirectory(Folder);
        // Buildings = 50 against Low's 35: the same mismatch, but read from the file at load.
        File.WriteAllText(SettingsFile, "[01 General]\nPreset = Low\n\n[02 Shadow distance by layer]\nBuildings = 50\n");
        Start();
        Assert.Equal("Custom", Setting<string>(General, "Preset").Value);
        Assert.Equal(50, Sun[LayerMask.NameToLayer("piece")]);
    }

    [Fact]
    public void ABadPairOrAnUnknownLayerIsWarnedOnceAndTheRestApplies()
    {
        Start();
        Setting<string>(Distance, "OtherLayers").Value = "static_solid=80, rocks, swamp=20";
        Frames(1);
        Setting<float>(Distance, "Items").Value = 10;
        Frames(1);
        string log = Out.ToString();
        // Single even after a second change and frame: the bad pair and the unknown layer are
        // warned once, though the list is applied again.
        Assert.Single(Regex.Matches(log, Regex.Escape("[Warning:ShadowTrim] OtherLayers: 'rocks' is not layer=metres; ignored.")));
        Assert.Single(Regex.Matches(log, Regex.Escape("[Warning:ShadowTrim] There is no layer 'swamp' in this game")));
        Assert.Equal(80, Sun[LayerMask.NameToLayer("static_solid")]);
        Assert.Equal(10, Sun[LayerMask.NameToLayer("item")]);
    }

    [Fact]
    public void UnloadGivesEveryShadowBackAsTheGameHadIt()
    {
        Start();
        Assert.Equal(ShadowCastingMode.Off, Mode("rug"));
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Assert.Equal(new float[32], Sun);
        Assert.Equal(ShadowCastingMode.On, Mode("rug"));
    }
}

public class FlatTests : Game
{
    [Fact]
    public void PiecesLyingFlatOnTheGroundCastNoShadow()
    {
        Start();
        foreach (string piece in new[] { "wood_floor", "wood_floor (2)", "path_stone", "rug" })
            Assert.Equal(ShadowCastingMode.Off, Mode(piece));
        // The floor over the dip stands 2.1 m above ground at -2, the wall reaches 2 m, and the
        // ghost lies flat like wood_floor but its ZNetView is not registered.
        foreach (string piece in new[] { "wall", "floor over the dip", "ghost" })
            Assert.Equal(ShadowCastingMode.On, Mode(piece));
        // The proxy's parent, wood_floor (2), is trimmed, yet the proxy keeps its own ShadowsOnly
        // mode.
        Assert.Equal(ShadowCastingMode.ShadowsOnly, Mode("shadow proxy"));
    }

    [Fact]
    public void TheRulesThatDecide()
    {
        Start();
        // Its ground not loaded yet: looked at again once the tile loads.
        Assert.Equal(ShadowCastingMode.On, Mode("far floor"));
        // Start's one second plus these four pass LateTile's three-second delay, so the tile under
        // far floor loads and the floor is looked at again.
        Frames(4);
        Assert.Equal(ShadowCastingMode.Off, Mode("far floor"));

        // Placed after the start.
        Host.Build("late stone", "piece", new Vector3(-8, 0.05f, 8), new Vector3(1, 0.1f, 1));
        Frames(0.2f);
        Assert.Equal(ShadowCastingMode.Off, Mode("late stone"));

        // Height above, then gap below.
        Setting<float>(Flat, "MaxHeightAbove").Value = 3;
        Frames(0.2f);
        // A 2 m wall is within 3, but the dip floor's 2.1 m gap is still above the default 0.3.
        Assert.Equal(ShadowCastingMode.Off, Mode("wall"));
        Assert.Equal(ShadowCastingMode.On, Mode("floor over the dip"));
        Setting<float>(Flat, "MaxGapBelow").Value = 3;
        Frames(0.2f);
        Assert.Equal(ShadowCastingMode.Off, Mode("floor over the dip"));
        // Even with both limits at 3, the unregistered ghost keeps its shadow.
        Assert.Equal(ShadowCastingMode.On, Mode("ghost"));

        // Off gives each piece its mode back; on looks again.
        Setting<bool>(Flat, "Enabled").Value = false;
        Frames(0.2f);
        Assert.Equal(ShadowCastingMode.On, Mode("rug"));
        Setting<bool>(Flat, "Enabled").Value = true;
        Frames(0.2f);
        Assert.Equal(ShadowCastingMode.Off, Mode("rug"));
        Say("shadowtrim off");
        Frames(0.2f);
        Assert.Equal(ShadowCastingMode.On, Mode("rug"));
    }
}

public class CommandTests : Game
{
    [Fact]
    public void StatusCountsTheShadowsAroundTheCamera()
    {
        Start();
        Frames(4);
        string status = Say("shadowtrim status");
        // The camera is at (0,2,0). Bushes and branches at 5, 17 … 77 m make 7 within 80, and 4 of
        // them are past 30. Items at 5, 29, 53 and 77 m make 4, and 3 are past 25. The 25 casters
        // less 5 flat renderers (wood_floor, wood_floor (2), path_stone, far floor, rug) give 20,
        // and 7 = 4 + 3.
        Assert.Contains("ShadowTrim 0.1.0: on, the game's shadow distance 80 m\n" +
                        "Shadow casters within 80 m: 20, of them past their layer's distance (no shadow): 7\n" +
                        "  Default_small: 7, shadow to 30 m, 4 past it\n  piece: 4, shadow to 60 m, 0 past it\n" +
                        "  item: 4, shadow to 25 m, 3 past it\n  static_solid: 4\n  character: 1\n" +
                        "Flat on the ground: 5 pieces (5 renderers) cast no shadow", status);

        Say("shadowtrim off");
        Frames(1);
        status = Say("shadowtrim status");
        // Off, all 8 piece renderers count again, far floor included, and the total is back to 25.
        Assert.Contains("ShadowTrim 0.1.0: off, the game's shadow distance 80 m\nShadow casters within 80 m: 25\n  piece: 8\n  Default_small: 7\n", status);
        Assert.DoesNotContain("past", status);
    }

    [Fact]
    public void BenchComparesTheGamesShadowsWithTrimmedOnesAndPutsThemBack()
    {
        Start();
        Frames(4);
        float[] before = Sun;
        Assert.StartsWith("ShadowTrim benchmark: 40 s, switching every 5 s.", Say("shadowtrim bench"));
        Frames(41);
        // Each frame is 0.1 s, so both halves read 100 ms at 10 fps with no gain. 13 is the 20
        // trimmed casters less the 7 past their distance.
        string result = "ShadowTrim benchmark:\n  game's shadows: 100.00 ms (10 fps), 25 shadow casters\n" +
                        "  ShadowTrim: 100.00 ms (10 fps), 13 shadow casters\nFrame time -0.00 ms (0.0% faster)";
        Assert.Contains(result + "\n", Out.ToString());
        Assert.Contains("[Info   :ShadowTrim] " + result.Replace("\n", " | "), Out.ToString());
        // Once the run ends, the trimmed distances and flat modes are as they were before it.
        Assert.Equal(before, Sun);
        Assert.Equal(ShadowCastingMode.Off, Mode("rug"));
    }

    [Fact]
    public void WhatTheCommandRefuses()
    {
        Start(world: false);
        // Without EnterWorld there is no EnvMan and no camera.
        Assert.Equal("No sun here (indoors or in a dungeon); nothing to measure.\n", Say("shadowtrim bench"));
        Assert.EndsWith("No camera.\n", Say("shadowtrim status"));
        Host.EnterWorld();
        Say("shadowtrim bench");
        Assert.Equal("A benchmark is already running.\n", Say("shadowtrim bench"));
    }
}
