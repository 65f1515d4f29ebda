using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine, the loader and the game are static, as in the host: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test loads the example's scene on a config folder of its own and clears it afterwards.</summary>
public abstract class Host : IDisposable
{
    protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "graffiti-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new();
    readonly TextWriter console = Console.Out;
    Scene scene;

    protected Host() => Console.SetOut(Log);

    protected Scene Scene => scene ??= new Scene(ConfigPath);

    /// <summary>Holds the key until our wheel opens, for at most 60 frames.</summary>
    protected void Open()
    {
        Input.SetKey(KeyCode.G, true);
        for (int i = 0; i < 60 && !Scene.Player.data.usingEmoteWheel; i++) Scene.Frames(1);
    }

    /// <summary>Steps frames, giving the loader threads time, until done or 500 frames.</summary>
    protected static void Until(Func<bool> done) { for (int i = 0; i < 500 && !done(); i++) { Scene.Frames(1); Thread.Sleep(10); } }

    /// <summary>A left click held for the given seconds.</summary>
    protected static void Click(float seconds = 1 / 60f)
    {
        Input.SetMouseButton(0, true);
        Scene.Frames(1, seconds);
        Input.SetMouseButton(0, false);
        Scene.Frames(1);
    }

    /// <summary>The spray parts in the scene, the preview's included.</summary>
    protected static MeshRenderer[] Parts() =>
        UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => r.name == "Graffiti").ToArray();

    /// <summary>Chooses slice 0 from the wheel (a 2:1 PNG unless a.png exists) and aims with the cursor locked.</summary>
    protected MeshRenderer[] Aim()
    {
        string path = Path.Combine(Scene.Folder, "a.png");
        if (!File.Exists(path)) using (var picture = new Bitmap(64, 32)) picture.Save(path, ImageFormat.Png);
        Cursor.lockState = CursorLockMode.Locked;
        Open();
        Scene.Wheel.slices[0].Hover();
        Until(() => Scene.Wheel.selectedEmoteName.text is not ("" or "Loading..."));
        Input.SetKey(KeyCode.G, false);
        Scene.Frames(2);
        return Parts();
    }

    protected MeshRenderer Place()
    {
        Aim();
        Click();
        return Parts().Last();
    }

    public void Dispose()
    {
        PlayerLoop.Clear();
        Console.SetOut(console);
        if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
    }
}
