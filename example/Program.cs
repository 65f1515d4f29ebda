// The start: loads the scene and plays a player: hold the key, hover the first slice, release, wait for
// the file to load, click to place, and print what happened.
using System;
using System.Linq;
using System.Threading;
using UnityEngine;

var scene = new Scene(args.Length > 0 ? args[0] : "config");
Scene.Frames(5);
Input.SetKey(KeyCode.G, true);
Scene.Frames(20);
Console.WriteLine($"Wheel open: {scene.Root.activeSelf}, using the emote wheel: {scene.Player.data.usingEmoteWheel}");
if (!scene.Root.activeSelf || !scene.Wheel.slices[0].button.interactable)
{
    Console.WriteLine("Put .png .apng .gif or .mp4 files in " + scene.Folder + " and run again.");
    return;
}
scene.Wheel.slices[0].Hover();
for (int i = 0; i < 500 && scene.Wheel.selectedEmoteName.text is "" or "Loading..."; i++) { Scene.Frames(1); Thread.Sleep(10); }
Console.WriteLine("Label: " + scene.Wheel.selectedEmoteName.text);
Input.SetKey(KeyCode.G, false);
Cursor.lockState = CursorLockMode.Locked;
Scene.Frames(30);
Input.SetMouseButton(0, true);
Scene.Frames(1);
Input.SetMouseButton(0, false);
Scene.Frames(2);
foreach (var (rect, text) in GUI.Boxes) Console.WriteLine("Box: " + text);
foreach (var part in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => r.name == "Graffiti"))
    Console.WriteLine($"Spray placed under {part.transform.parent.name} at {part.bounds.center}");
