// The loader's and the game's part: builds the game's minimal scene (its GUI with an eight-slice emote
// wheel and page buttons, the local character, a camera facing a wall) and adds the plug-in as the loader
// does.
using System.IO;
using System.Linq;
using BepInEx;
using PeakGraffiti;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds every object in a set order. Root is deactivated before the wheel is added. Under Unity's
/// rules, the wheel's Awake and OnEnable, which use prevButton, nextButton and slices, therefore
/// wait until Root is first activated, after those fields are set.
/// </summary>
public sealed class Scene
{
    public readonly GameObject Root = new("EmoteWheel root");
    public readonly EmoteWheel Wheel;
    public readonly GUIManager Gui;
    public readonly Character Player;
    public readonly Camera Camera;
    public readonly GameObject Wall;
    public readonly Plugin Plugin;
    public readonly string Folder;

    public Scene(string configPath)
    {
        // This must come first: the Plugin constructor (BaseUnityPlugin) reads Paths.ConfigPath to
        // place its .cfg file, and Folder below is built from it.
        Paths.ConfigPath = Path.GetFullPath(configPath);
        Root.SetActive(false);
        var holder = new GameObject("EmoteWheel");
        holder.transform.SetParent(Root.transform, false);
        // Wheel must be set before the first Child call, because Child parents each new object to
        // Wheel.transform.
        Wheel = holder.AddComponent<EmoteWheel>();
        Wheel.selectedEmoteName = Child<TextMeshProUGUI>("Label");
        Wheel.prevButton = Child<Button>("Prev");
        Wheel.nextButton = Child<Button>("Next");
        // There are three emotes on eight slices, so InitWheel on page 0 gives slices 0 to 2 an
        // emote and slices 3 to 7 null data, which leaves those buttons non-interactable.
        Wheel.emotes = new[] { "Wave", "Dance", "Salute" }.Select(n => new EmoteWheelData { emoteName = n }).ToArray();
        Wheel.slices = Enumerable.Range(0, 8).Select(i =>
        {
            var slice = Child<EmoteWheelSlice>("Slice " + i);
            slice.button = slice.gameObject.AddComponent<Button>();
            // The slice's Image sits on its own child object with a RectTransform, not on the
            // slice itself.
            slice.image = new GameObject("Image", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            slice.image.transform.SetParent(slice.transform, false);
            return slice;
        }).ToArray();
        Gui = new GameObject("GUIManager").AddComponent<GUIManager>();
        // UpdateEmoteWheel shows or hides this object, so Root.activeSelf tells whether the wheel
        // is open.
        Gui.emoteWheel = Root;
        // The same Character is both the static local character and Player, so the game's
        // per-frame input sampling runs on it.
        Character.localCharacter = Player = new GameObject("Player").AddComponent<Character>();
        Camera = new GameObject("Main Camera").AddComponent<Camera>();
        // The 4 by 4 quad lies in its local z = 0 plane and is moved to z = 5. A camera at the
        // origin looking along +z sees it.
        Wall = new GameObject("Wall", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
        Wall.transform.position = new Vector3(0, 0, 5);
        var quad = new Mesh { name = "Wall", vertices = new[] { new Vector3(-2, -2), new Vector3(2, -2), new Vector3(2, 2), new Vector3(-2, 2) } };
        quad.triangles = new[] { 0, 3, 2, 0, 2, 1 };
        Wall.GetComponent<MeshFilter>().sharedMesh = Wall.GetComponent<MeshCollider>().sharedMesh = quad;
        // This is added last, so the wheel, GUI manager, character, camera and wall already exist
        // when the plug-in starts.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Folder = Path.Combine(Paths.ConfigPath, "P.E.A.K_Graffiti");
    }

    /// <summary>
    /// Each part gets a RectTransform and is parented under the wheel without keeping world
    /// position, then the requested component is added.
    /// </summary>
    T Child<T>(string name) where T : Component
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(Wheel.transform, false);
        return child.AddComponent<T>();
    }

    /// <summary>
    /// Each step advances the player loop by a fixed time. With the 1/60 s default, Frames(30)
    /// advances half a second of game time.
    /// </summary>
    public static void Frames(int count, float seconds = 1 / 60f) { for (int i = 0; i < count; i++) PlayerLoop.Step(seconds); }
}
