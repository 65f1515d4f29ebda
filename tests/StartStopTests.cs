using System.IO;
using UnityEngine;
using Xunit;

public sealed class StartStopTests : Host
{
    [Fact]
    public void StartBindsSettingsCreatesFolderAndPatchesTheWheelUpdate()
    {
        Directory.CreateDirectory(ConfigPath);
        string cfg = Path.Combine(ConfigPath, "evreria.peakgraffiti.cfg");
        File.WriteAllText(cfg, "[Input]\nKey = H\nHoldSeconds = 5\n[Spray]\nMaxSprays = 3\n");
        Scene scene = Scene;
        string written = File.ReadAllText(cfg);
        foreach (string line in new[] { "Key = H", "HoldSeconds = 2", "Size = 1.2", "Distance = 6", "MaxSprays = 3", "LifetimeSeconds = 60" })
            Assert.Contains(line, written);
        Assert.True(Directory.Exists(scene.Folder));
        Assert.Contains("Graffiti folder: " + scene.Folder, Log.ToString());
        // The game's own wheel key now goes through HandleInput, which lets the game's update run.
        Input.SetKey(KeyCode.R, true);
        Scene.Frames(1);
        Assert.True(scene.Gui.wheelActive);
        // The bound key opens our wheel instead, after its hold time.
        Input.SetKey(KeyCode.R, false);
        Scene.Frames(1);
        Input.SetKey(KeyCode.H, true);
        Scene.Frames(130);
        Assert.True(scene.Root.activeSelf);
        Assert.False(scene.Gui.wheelActive);
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatches()
    {
        Scene scene = Scene;
        Place();
        Object.Destroy(scene.Plugin.gameObject);
        Scene.Frames(1);
        Assert.Empty(Parts());
        Input.SetKey(KeyCode.G, true);
        Scene.Frames(30);
        Assert.False(scene.Player.data.usingEmoteWheel);
        // The game's Hover runs unpatched again and names its own emote.
        Input.SetKey(KeyCode.R, true);
        Scene.Frames(1);
        scene.Wheel.slices[0].Hover();
        Assert.Equal("Wave", scene.Wheel.selectedEmoteName.text);
    }
}
