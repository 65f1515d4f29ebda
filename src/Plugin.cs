/*
 * Takes over the game's emote wheel through Harmony prefixes, so holding the configured key shows
 * pictures and clips from a config folder, seven per page, with an eighth slice that opens the
 * folder. HandleInput drives each frame of that wheel. Populate fills pages from a sorted file
 * list and a Media cache. Hover, Leave and AllowEmote keep the game's own hover and emote logic
 * away from the wheel while it is ours. Choosing a file sets selection, after which LateUpdate
 * runs UpdatePreview to aim a Spray every frame until a left click moves it into sprays.
 * LateUpdate also fades and removes placed sprays and disposes cached Media no longer in use,
 * while ReserveMouse blanks the character's use and scroll input during aiming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace PeakGraffiti
{
    [BepInPlugin(Id, "P.E.A.K_Graffiti", "0.1.1")]
    [HarmonyPatch]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony instance id, equal to the plugin GUID; UnpatchSelf in OnDestroy removes the
        /// patches made under it.
        /// </summary>
        private const string Id = "evreria.peakgraffiti";
        /// <summary>
        /// Lets the static patch methods reach this component; they fall back to the game's
        /// behaviour while it is null or disabled.
        /// </summary>
        private static Plugin instance;
        private ConfigEntry<KeyCode> key;
        private ConfigEntry<float> hold;
        private ConfigEntry<float> size;
        private ConfigEntry<float> range;
        private ConfigEntry<int> maxSprays;
        private ConfigEntry<float> lifetime;
        private readonly Harmony harmony = new Harmony(Id);
        /// <summary>
        /// Hovered slice on our wheel: -1 for none, 0 to 6 for media slots, 7 for the open-folder
        /// slice.
        /// </summary>
        private int hovered = -1;
        private readonly List<Media> cache = new List<Media>();
        private readonly List<Spray> sprays = new List<Spray>();
        /// <summary>
        /// Media on the current page, one per slice 0 to 6; null where the page has no file.
        /// </summary>
        private readonly Media[] slots = new Media[7];
        /// <summary>
        /// One RawImage per wheel slice, created lazily in ShowPage; index 7 shows the plus icon.
        /// </summary>
        private readonly RawImage[] icons = new RawImage[8];
        /// <summary>
        /// Reflection handle on EmoteWheel's page field, read when a page is drawn and saved and
        /// restored around our use of the wheel.
        /// </summary>
        private static readonly FieldInfo Page = AccessTools.Field(typeof(EmoteWheel), "page");
        /// <summary>
        /// While non-null the plugin is aiming, and LateUpdate runs UpdatePreview.
        /// </summary>
        private Media selection;
        private Spray preview;
        private MeshSurface surfaces;
        private Character painter;
        private float previewSize;
        /// <summary>
        /// Frame of the choice, so the left click that picked from the wheel is not also read as
        /// the confirming click.
        /// </summary>
        private int selectedFrame;
        /// <summary>
        /// Set when aiming ends with a mouse button still down; ReserveMouse keeps blocking use
        /// input until LateUpdate sees both buttons released.
        /// </summary>
        private bool consumeClick;
        private string folder;
        private float pressed;
        /// <summary>
        /// Timing only starts on a key-down seen while input is free.
        /// </summary>
        private bool waiting;
        private EmoteWheel wheel;
        private Character owner;
        /// <summary>
        /// The game's page and page count from before we took the wheel over, restored by Close.
        /// </summary>
        private int savedPage;
        private int savedPages;
        /// <summary>
        /// Rebuilt each time the wheel opens; page p shows entries 7p to 7p+6.
        /// </summary>
        private string[] files;
        private Texture2D plus;
        private string hint;
        private float hintUntil;
        /// <summary>
        /// Media still needed by the preview or by live sprays, rebuilt each LateUpdate so cache
        /// pruning leaves it alone.
        /// </summary>
        private readonly List<Media> keep = new List<Media>();

        private void Awake()
        {
            instance = this;
            surfaces = new MeshSurface(message => Logger.LogWarning(message));
            key = Config.Bind("Input", "Key", KeyCode.G, "长按打开喷漆轮盘");
            hold = Config.Bind("Input", "HoldSeconds", .25f, new ConfigDescription("长按时长（秒）", new AcceptableValueRange<float>(0, 2)));
            size = Config.Bind("Spray", "Size", 1.2f, new ConfigDescription("喷漆长边（米）", new AcceptableValueRange<float>(.1f, 4)));
            range = Config.Bind("Spray", "Distance", 6f, new ConfigDescription("最远距离（米）", new AcceptableValueRange<float>(1, 20)));
            maxSprays = Config.Bind("Spray", "MaxSprays", 12, "同时保留的贴纸数量，至少 1 张。超出的旧贴纸在 5 秒内淡出。");
            lifetime = Config.Bind("Spray", "LifetimeSeconds", 60f, "确认后保留的秒数，至少 1 秒。到期后再用 5 秒淡出。");
            folder = Path.Combine(Paths.ConfigPath, "P.E.A.K_Graffiti");
            Directory.CreateDirectory(folder);
            plus = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            // Draws the open-folder icon: a soft-edged plus with arms reaching about 16 pixels
            // from the centre, inside a thin ring of radius 36.
            for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
            {
                float dx = Mathf.Abs(x - 47.5f), dy = Mathf.Abs(y - 47.5f);
                float outside = Mathf.Max(0, Mathf.Max(dx, dy) - 16);
                // d is the distance to the nearer of the two axis segments of half-length 16;
                // pixel (47, 60) has dx 0.5, dy 12.5, outside 0 and d 0.5, so its alpha is 1.
                float d = Mathf.Sqrt(outside * outside + Mathf.Min(dx, dy) * Mathf.Min(dx, dy));
                float a = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 36);
                // Arm pixels are opaque up to d 3 and vanish at 4; ring pixels reach 0.82 within
                // 1.4 of the radius and vanish at 2.4.
                float alpha = Mathf.Max(Mathf.Clamp01(4 - d), .82f * Mathf.Clamp01(2.4f - a));
                plus.SetPixel(x, y, new Color(.88f, .96f, 1, alpha));
            }
            // No mipmaps, and the CPU copy is released since the pixels are never written again.
            plus.Apply(false, true);
            harmony.PatchAll(typeof(Plugin));
            Logger.LogInfo("Graffiti folder: " + folder);
        }

        [HarmonyPatch(typeof(GUIManager), "UpdateEmoteWheel")] [HarmonyPrefix]
        private static bool HandleInput(GUIManager __instance)
        {
            if (!instance || !instance.isActiveAndEnabled) return true;
            try { return instance.InputFrame(__instance); }
            catch (Exception e) { instance.Logger.LogError(e); instance.Close(); return true; }
        }

        bool InputFrame(GUIManager gui)
        {
            Character local = Character.localCharacter;
            // Input is free only when the window is focused, no window blocks input, and the local
            // character is alive, not climbing and has not won.
            bool free = Application.isFocused && !gui.windowBlockingInput && !local.data.dead &&
                !local.data.isClimbing && !local.refs.stats.won;
            // While aiming the game's wheel update runs normally, but aiming stops if input is
            // blocked, the local character changes or the game opens its own wheel.
            if (selection != null)
            {
                if (!free || painter != local || gui.wheelActive) CancelPreview();
                return true;
            }
            if (wheel)
            {
                // Escape or right click closes without choosing; the original is skipped so the
                // game does not act on the same input.
                if (!free || owner != local || !wheel.gameObject.activeInHierarchy ||
                    Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { Close(); return false; }
                // Releasing the key chooses whatever is hovered, and a left click chooses at once
                // when something is hovered; releasing over nothing only closes.
                if (!Input.GetKey(key.Value) || hovered >= 0 && Input.GetMouseButtonDown(0))
                {
                    // Captured before Close, which clears hovered and slots.
                    int chosen = hovered;
                    Media media = chosen >= 0 && chosen < slots.Length ? slots[chosen] : null;
                    Close();
                    if (chosen == 7)
                    {
                        Directory.CreateDirectory(folder);
                        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                    }
                    else if (media != null)
                    {
                        selection = media; painter = local;
                        // Each new selection starts at the configured size, not the last scrolled
                        // size.
                        previewSize = size.Value; selectedFrame = Time.frameCount;
                    }
                }
                return false;
            }
            // A key already held when input becomes free never opens the wheel, because timing
            // starts only on a key-down.
            if (!free || gui.wheelActive || !Input.GetKey(key.Value)) { waiting = false; return true; }
            if (Input.GetKeyDown(key.Value)) { pressed = Time.unscaledTime; waiting = true; }
            // With HoldSeconds 0.25 the wheel opens on the first frame at least 0.25 s after the
            // press; a shorter tap leaves the game's update running.
            if (!waiting || Time.unscaledTime - pressed < hold.Value) return true;
            waiting = false;
            Directory.CreateDirectory(folder);
            // The folder is listed anew on every opening, so added or removed files show up at
            // once.
            files = Directory.GetFiles(folder).Where(path =>
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                return ext == ".png" || ext == ".apng" || ext == ".gif" || ext == ".mp4";
            }).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
            EmoteWheel found = gui.emoteWheel.GetComponentInChildren<EmoteWheel>(true);
            // Only an eight-slice wheel fits the seven-media-plus-folder layout; otherwise the
            // game keeps its wheel.
            if (!found || found.slices.Length != 8) return true;
            savedPage = (int)Page.GetValue(found);
            savedPages = found.pages;
            wheel = found; owner = local;
            // Rounds up to at least one page: 15 files give (15 + 6) / 7 = 3 pages, an empty
            // folder gives 1.
            wheel.pages = Math.Max(1, (files.Length + 6) / 7);
            Page.SetValue(wheel, 0);
            owner.data.usingEmoteWheel = true;
            gui.emoteWheel.SetActive(true);
            return false;
        }

        [HarmonyPatch(typeof(EmoteWheel), "InitWheel")] [HarmonyPrefix]
        private static bool Populate(EmoteWheel __instance)
        {
            if (!instance || instance.wheel != __instance) return true;
            try { instance.ShowPage((int)Page.GetValue(__instance)); }
            catch (Exception e) { instance.Logger.LogError(e); instance.Close(); }
            return false;
        }

        void ShowPage(int page)
        {
            // Hover survives a page change only if the same slice is still interactable on the new
            // page.
            int previous = hovered;
            hovered = -1;
            wheel.selectedEmoteName.text = "";
            wheel.prevButton.gameObject.SetActive(page > 0);
            wheel.nextButton.gameObject.SetActive(page + 1 < wheel.pages);
            Array.Clear(slots, 0, slots.Length);
            for (int i = 0; i < icons.Length; i++)
            {
                EmoteWheelSlice slice = wheel.slices[i];
                slice.Init(null, wheel);
                if (!icons[i])
                {
                    // The icon sits under the slice image and ignores raycasts, so hovering still
                    // reaches the slice.
                    GameObject icon = new GameObject("Graffiti preview", typeof(RectTransform), typeof(RawImage));
                    icon.transform.SetParent(slice.image.transform, false);
                    icons[i] = icon.GetComponent<RawImage>();
                    icons[i].raycastTarget = false;
                }
                // Media icons stay hidden here; LateUpdate draws each once its texture has loaded.
                icons[i].enabled = false;
                if (i == 7) { slice.button.interactable = true; DrawIcon(i, plus); continue; }
                // For example, page 1, slice 2 shows file 9.
                int index = page * slots.Length + i;
                if (index >= files.Length) continue;
                string path = files[index];
                // Cached Media is reused only for the same path and write time and only if it has
                // not failed, so an edited or broken file loads anew; the stale entry is pruned in
                // LateUpdate.
                long stamp = File.GetLastWriteTimeUtc(path).Ticks;
                Media media = cache.Find(m => m.Path == path && m.Stamp == stamp && !m.Failed);
                if (media == null)
                {
                    media = new Media(path, stamp, transform, message => Logger.LogWarning(message));
                    cache.Add(media);
                }
                slots[i] = media;
                slice.button.interactable = true;
            }
            if (previous >= 0 && wheel.slices[previous].button.interactable) hovered = previous;
        }

        void DrawIcon(int i, Texture texture)
        {
            RawImage icon = icons[i];
            // Fits the texture inside the slice at its own aspect, with half extents of 0.5 for
            // media and 0.27 for the plus. A 2:1 picture gets half (0.5, 0.25), so its anchors run
            // from (0, 0.25) to (1, 0.75).
            float aspect = (float)texture.width / texture.height;
            Vector2 half = new Vector2(Mathf.Min(1, aspect), Mathf.Min(1, 1 / aspect)) * (i == 7 ? .27f : .5f);
            Vector2 center = Vector2.one * .5f;
            icon.rectTransform.anchorMin = center - half;
            icon.rectTransform.anchorMax = center + half;
            icon.rectTransform.offsetMin = icon.rectTransform.offsetMax = Vector2.zero;
            icon.texture = texture;
            icon.enabled = true;
        }

        [HarmonyPatch(typeof(EmoteWheelSlice), "Hover")] [HarmonyPrefix]
        private static bool Hover(EmoteWheelSlice __instance)
        {
            if (!instance || !instance.wheel) return true;
            int index = Array.IndexOf(instance.wheel.slices, __instance);
            if (index < 0) return true;
            instance.hovered = __instance.button.interactable ? index : -1;
            return false;
        }

        [HarmonyPatch(typeof(EmoteWheelSlice), "Dehover")] [HarmonyPrefix]
        private static bool Leave(EmoteWheelSlice __instance)
        {
            if (!instance || !instance.wheel) return true;
            if (instance.hovered >= 0 && instance.wheel.slices[instance.hovered] == __instance) instance.hovered = -1;
            return false;
        }

        [HarmonyPatch(typeof(EmoteWheel), "Choose")] [HarmonyPrefix]
        private static bool AllowEmote(EmoteWheel __instance) => !instance || instance.wheel != __instance;

        void Close()
        {
            waiting = false;
            if (wheel)
            {
                GUIManager gui = GUIManager.instance;
                // When the wheel sits under the GUI's emote wheel root, that root is hidden,
                // mirroring how InputFrame showed it.
                if (gui && wheel.transform.IsChildOf(gui.emoteWheel.transform)) gui.emoteWheel.SetActive(false);
                else wheel.gameObject.SetActive(false);
                Page.SetValue(wheel, savedPage);
                wheel.pages = savedPages;
                wheel.selectedEmoteName.text = "";
            }
            if (owner) owner.data.usingEmoteWheel = false;
            owner = null; wheel = null; hovered = -1;
            foreach (RawImage icon in icons)
                if (icon) { icon.enabled = false; icon.texture = null; }
            Array.Clear(slots, 0, slots.Length);
        }

        [HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))] [HarmonyPostfix]
        private static void ReserveMouse(CharacterInput __instance)
        {
            // && binds tighter than ||, so this returns when neither aiming nor swallowing a
            // click.
            if (!instance || instance.selection == null && !instance.consumeClick ||
                !Character.localCharacter || Character.localCharacter.input != __instance)
                return;
            __instance.usePrimaryWasPressed = __instance.usePrimaryIsPressed =
                __instance.usePrimaryWasReleased = false;
            __instance.useSecondaryWasPressed = __instance.useSecondaryIsPressed =
                __instance.useSecondaryWasReleased = false;
            if (instance.selection == null) return;
            __instance.scrollInput = 0;
            __instance.scrollForwardWasPressed = __instance.scrollBackwardWasPressed = false;
            __instance.scrollForwardIsPressed = __instance.scrollBackwardIsPressed = false;
            __instance.selectSlotForwardWasPressed = __instance.selectSlotBackwardWasPressed = false;
        }

        void CancelPreview()
        {
            surfaces?.Reset();
            // A button still down here, such as the confirming left click or a cancelling right
            // click, is kept from the game until released.
            if (selection != null) consumeClick = Input.GetMouseButton(0) || Input.GetMouseButton(1);
            preview?.Dispose();
            preview = null; selection = null; painter = null;
        }

        void UpdatePreview(double now)
        {
            // Right click or Escape cancels, as do lost focus, the game's wheel opening or a
            // change of local character.
            if (!painter || painter != Character.localCharacter || !Application.isFocused ||
                !GUIManager.instance || GUIManager.instance.wheelActive ||
                Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape)) { CancelPreview(); return; }
            if (selection.Failed) { Notify("Cannot load file"); CancelPreview(); return; }
            // Waits one frame after the choice, and until the media has a texture.
            if (selectedFrame == Time.frameCount || !selection.Texture) return;
            if (preview != null && !preview.Alive) { preview.Dispose(); preview = null; }
            preview = preview ?? new Spray(selection);
            float scroll = Input.mouseScrollDelta.y;
            // Each scroll notch scales by 1.12 within 0.1 to 4 m; 1.2 m becomes 1.344 m after one
            // notch up.
            if (scroll != 0) previewSize = Mathf.Clamp(previewSize * Mathf.Pow(1.12f, scroll), .1f, 4);
            bool ok = preview.Aim(range.Value, previewSize, surfaces);
            if (!Input.GetMouseButtonDown(0)) return;
            // A click with no valid surface keeps the preview for another try.
            if (!ok) { Notify("Aim at a surface in range"); return; }
            preview.Confirm(now);
            // Ownership passes to sprays; nulling preview keeps CancelPreview from disposing it.
            sprays.Add(preview);
            preview = null;
            CancelPreview();
        }
        void LateUpdate()
        {
            // ReferenceEquals tests whether an owner was ever set, while !owner and !wheel use
            // Unity's destroyed-object check, so a destroyed character or wheel also closes the
            // wheel.
            if (!ReferenceEquals(owner, null) && (!owner || !wheel || owner != Character.localCharacter || !Application.isFocused)) Close();
            keep.Clear();
            double now = Time.unscaledTimeAsDouble;
            if (consumeClick && !Input.GetMouseButton(0) && !Input.GetMouseButton(1)) consumeClick = false;
            if (selection != null)
            {
                try { UpdatePreview(now); }
                catch (Exception e) { Logger.LogError(e); CancelPreview(); }
                // Checked again because UpdatePreview may have cancelled or confirmed.
                if (selection != null) keep.Add(selection);
            }
            // Walking from the newest spray, each non-fading one uses up one of spare, and once
            // spare reaches zero older ones get overflow and start fading; with MaxSprays 12, the
            // thirteenth newest non-fading spray begins its fade.
            int spare = Math.Max(1, maxSprays.Value);
            float life = Math.Max(1, lifetime.Value);
            for (int i = sprays.Count - 1; i >= 0; i--)
            {
                Spray spray = sprays[i];
                float alpha = spray.Lifetime.Opacity(now, life, spare == 0);
                // A spray goes once all its parts' GameObjects are gone or its fade reaches zero.
                if (!spray.Alive || alpha <= 0f) { spray.Dispose(); sprays.RemoveAt(i); continue; }
                spray.UpdateDisplay(alpha);
                if (!spray.Lifetime.Fading) spare--;
                keep.Add(spray.Media);
            }
            for (int i = cache.Count - 1; i >= 0; i--)
            {
                Media media = cache[i];
                // Media is disposed when it is neither on the current page nor in keep; the rest
                // is ticked every frame.
                if (Array.IndexOf(slots, media) < 0 && !keep.Contains(media))
                { media.Dispose(); cache.RemoveAt(i); }
                else media.Tick();
            }
            if (!wheel) return;
            for (int i = 0; i < slots.Length; i++)
                if (slots[i]?.Texture && !icons[i].enabled) DrawIcon(i, slots[i].Texture);
            string label = "";
            if (hovered == 7) label = "+  Open folder";
            else if (hovered >= 0 && slots[hovered] is Media media)
            {
                string name = Path.GetFileName(media.Path);
                // Names over 20 characters become 17 characters plus an ellipsis, keeping the
                // label at 20.
                if (name.Length > 20) name = name.Substring(0, 17) + "...";
                label = media.Failed ? "Cannot load file" : media.Texture ? name : "Loading...";
            }
            wheel.selectedEmoteName.text = label;
        }

        void Notify(string message) { hint = message; hintUntil = Time.unscaledTime + 2; }

        void OnGUI()
        {
            // A 230 by 30 pixel box, centred horizontally at 65% of screen height.
            if (Time.unscaledTime < hintUntil)
                GUI.Box(new Rect(Screen.width / 2 - 115, Screen.height * .65f, 230, 30), hint);
        }

        void OnDisable()
        {
            CancelPreview();
            // CancelPreview may have set consumeClick, and a disabled component's LateUpdate would
            // never clear it.
            consumeClick = false;
            Close();
        }
        void OnDestroy()
        {
            // Patches are removed before the sprays, media, icons and plus texture are destroyed.
            harmony.UnpatchSelf();
            foreach (Spray spray in sprays) spray.Dispose();
            foreach (Media media in cache) media.Dispose();
            foreach (RawImage icon in icons)
                if (icon) Destroy(icon.gameObject);
            Destroy(plus);
            instance = null;
        }
    }

    /// <summary>
    /// Opacity for one placed spray: 1 until its lifetime ends or overflow is signalled, then a
    /// linear fade to zero over 5 seconds; fadeStart stays infinite until then and is fixed once
    /// set.
    /// </summary>
    internal sealed class SprayLifetime
    {
        private readonly double placed;
        private double fadeStart = double.PositiveInfinity;
        internal SprayLifetime(double now) { placed = now; }
        internal float Opacity(double now, float lifetime, bool overflow)
        {
            if (double.IsPositiveInfinity(fadeStart))
            {
                // Expiry fades from the exact expiry time, not from the frame it is noticed:
                // placed 100, lifetime 60 and now 162 give fadeStart 160 and opacity 0.6.
                if (now >= placed + lifetime) fadeStart = placed + lifetime;
                else if (overflow) fadeStart = now;
                else return 1;
            }
            // Once fadeStart is set, later lifetime or overflow values no longer matter.
            return (float)Math.Max(0, 1 - (now - fadeStart) / 5);
        }
        internal bool Fading => !double.IsPositiveInfinity(fadeStart);
    }

    /// <summary>
    /// A picture laid onto surfaces as one or more mesh parts sharing one material. Before Confirm
    /// it is a preview that Aim rebuilds every frame; after Confirm it has a Lifetime and only
    /// fades.
    /// </summary>
    internal sealed class Spray : IDisposable
    {
        internal readonly Media Media;
        internal SprayLifetime Lifetime { get; private set; }
        /// <summary>
        /// One GameObject with its own mesh; since Root is parented under the transform given to
        /// SetPart, destroying that transform destroys the part, which Alive and SetPart check.
        /// </summary>
        private sealed class Part
        {
            internal readonly GameObject Root;
            internal readonly Mesh Mesh = new Mesh();
            internal readonly MeshRenderer Renderer;
            /// <summary>
            /// Set at Confirm to an Item above the part, if any.
            /// </summary>
            internal Item Item;
            internal Part(Material material)
            {
                // The mesh is rewritten on every aiming frame.
                Mesh.MarkDynamic();
                Root = new GameObject("Graffiti", typeof(MeshFilter), typeof(MeshRenderer));
                Root.GetComponent<MeshFilter>().sharedMesh = Mesh;
                Renderer = Root.GetComponent<MeshRenderer>();
                Renderer.sharedMaterial = material;
                Renderer.shadowCastingMode = ShadowCastingMode.Off;
                Renderer.receiveShadows = false;
            }
            internal void DestroyPart()
            {
                if (Root) UnityEngine.Object.Destroy(Root);
                UnityEngine.Object.Destroy(Mesh);
            }
        }

        private readonly List<Part> parts = new List<Part>();
        private readonly Material material;
        /// <summary>
        /// Parts filled in the current Aim pass; those beyond it are hidden, and at Confirm
        /// destroyed.
        /// </summary>
        private int used;

        /// <summary>
        /// A preview always counts as alive; a placed spray is alive while any part's GameObject
        /// exists.
        /// </summary>
        internal bool Alive => Lifetime == null || parts.Exists(p => p.Root);

        internal Spray(Media media)
        {
            Media = media;
            // Needs a shader that takes a tinted, transparent color; the exception is caught in
            // LateUpdate and ends aiming.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (!shader) throw new InvalidOperationException("No tintable transparent shader available");
            material = new Material(shader)
                { mainTexture = media.Texture, color = new Color(.46f, .76f, 1, .57f) };
        }

        internal void SetPart(Transform parent, List<Vector3> vertices, List<Vector2> uv, List<int> indices)
        {
            if (used == parts.Count) parts.Add(new Part(material));
            Part part = parts[used];
            if (!part.Root)
            {
                // The mesh of a part whose Root is gone still needs destroying.
                part.DestroyPart();
                parts[used] = part = new Part(material);
            }
            used++;
            // Reparents only on change and keeps local values.
            if (part.Root.transform.parent != parent) part.Root.transform.SetParent(parent, false);
            Mesh mesh = part.Mesh;
            mesh.Clear();
            // Above 65535 vertices 16-bit indices cannot reach them all, so 32-bit indices are set
            // before the data.
            if (vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(indices, 0);
            part.Root.SetActive(true);
        }

        internal void Confirm(double now)
        {
            Lifetime = new SprayLifetime(now);
            for (int i = used; i < parts.Count; i++) parts[i].DestroyPart();  // This also removes stale aim meshes.
            parts.RemoveRange(used, parts.Count - used);
            // Cached once so UpdateDisplay need not search the hierarchy every frame.
            foreach (Part part in parts) part.Item = part.Root.GetComponentInParent<Item>();
            material.color = Color.white;
        }

        internal void UpdateDisplay(float alpha)
        {
            foreach (Part part in parts)
                if (part.Root && part.Item) part.Renderer.enabled =
                    !part.Item.holderCharacter && !part.Item.trueHolderCharacter;
            if (Lifetime.Fading) material.color = new Color(1, 1, 1, alpha);
        }

        /// <summary>
        /// Shared hit buffer; hits past 96 on one ray are dropped.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[96];

        internal bool Aim(float range, float size, MeshSurface surfaces)
        {
            Camera camera = Camera.main;
            if (!camera) return Hide();
            // Aims through the screen centre when the cursor is locked, otherwise through the
            // mouse.
            Ray ray = Cursor.lockState == CursorLockMode.Locked
                ? camera.ViewportPointToRay(new Vector3(.5f, .5f))
                : camera.ScreenPointToRay(Input.mousePosition);
            float cap = range;
            RaycastHit hit = default;
            int count = Physics.RaycastNonAlloc(ray, hits, range, ~0, QueryTriggerInteraction.Collide);
            // Non-alloc hits come unsorted, so cap keeps the nearest accepted distance and farther
            // hits are skipped.
            for (int n = 0; n < count; n++) if (hits[n].distance <= cap)
            {
                Collider collider = hits[n].collider;
                if (MeshSurface.Excluded(collider.transform)) continue;
                // Triggers count only as mesh colliders with an enabled MeshRenderer.
                if (collider.isTrigger && !(collider is MeshCollider mesh &&
                    mesh.TryGetComponent(out MeshRenderer visible) && visible.enabled)) continue;
                hit = hits[n];
                cap = hit.distance;
            }
            // The mesh search may reach 0.35 m past the physics hit, within range, except for hits
            // on layer 20; with no hit it covers the full range.
            float limit = hit.collider && hit.collider.gameObject.layer != 20
                ? Mathf.Min(range, cap + .35f) : cap;
            bool aimed = surfaces.Find(camera, ray, ref limit, out Transform panel, out Vector3 normal);
            // A mesh surface behind the physics hit is kept only if it shares a hierarchy with the
            // hit collider as ancestor, descendant or sibling; otherwise the collider wins.
            if (aimed && limit > cap && hit.collider)
            {
                Transform host = hit.collider.transform;
                aimed = panel.IsChildOf(host) || host.IsChildOf(panel) ||
                    host.parent && host.parent == panel.parent;
            }
            if (!aimed)
            {
                if (!hit.collider) return Hide();
                panel = hit.collider.transform;
                normal = hit.normal;
            }
            Vector3 point = aimed ? ray.GetPoint(limit) : hit.point;
            // Nothing is placed within 0.5 m of the camera.
            if ((point - camera.transform.position).sqrMagnitude < .25f) return Hide();
            // Tilts the normal 45% toward the viewer.
            normal = Vector3.Lerp(normal, -ray.direction, .45f).normalized;
            Vector3 up = Vector3.ProjectOnPlane(camera.transform.up, normal);
            // When camera up nearly matches the normal, world up sets the orientation instead.
            if (up.sqrMagnitude < .01f) up = Vector3.ProjectOnPlane(Vector3.up, normal);
            up.Normalize();
            Vector3 right = Vector3.Cross(normal, up).normalized;
            float aspect = (float)Media.Texture.width / Media.Texture.height;
            // The long side equals size: a 2:1 picture at 1.2 m is 1.2 by 0.6 m.
            float width = size * Mathf.Min(1, aspect), height = size * Mathf.Min(1, 1 / aspect);
            // Restarting at zero reuses last frame's parts; any Project leaves unfilled are hidden
            // next.
            used = 0;
            bool on = surfaces.Project(this, camera, panel, aimed ? null : hit.collider, point,
                right, up, normal, width, height);
            HideUnused();
            return on;
        }

        private void HideUnused()
        {
            for (int i = used; i < parts.Count; i++) if (parts[i].Root) parts[i].Root.SetActive(false);
        }

        /// <summary>
        /// Hides every part and reports that nothing can be placed.
        /// </summary>
        private bool Hide() { used = 0; HideUnused(); return false; }

        public void Dispose()
        {
            foreach (Part part in parts) part.DestroyPart();
            // The material is shared by every part, so it is destroyed once here.
            UnityEngine.Object.Destroy(material);
        }
    }
}
