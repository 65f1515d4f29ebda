/*
 * Tests the plugin's wheel: files are made in the graffiti folder, the wheel is opened by holding
 * G through Host.Open, and slices are hovered and chosen. The checks cover labels, sort order,
 * paging, icons, the ways the wheel closes and whether a choice starts aiming. Aiming() probes
 * aiming by scrolling, since aiming hides the scroll from the game. The wheel's private page field
 * is read through reflection to check that the game's own page comes back after our wheel closes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public sealed class WheelTests : Host
{
    EmoteWheelSlice[] Slices => Scene.Wheel.slices;

    // Empty with "empty", a video of its size for .mp4, else a PNG.
    void Make(string name, int w = 1, int h = 1, bool empty = false)
    {
        string path = Path.Combine(Scene.Folder, name);
        // Empty files get no bytes; names ending in 4 get one 16-byte box whose last eight bytes
        // hold w and h as the whole parts of 16.16 values, which the VideoPlayer's TrackSize reads
        // as the size; any other name gets a w by h PNG, whatever its extension. w and h must be
        // below 256.
        if (empty) File.WriteAllBytes(path, new byte[0]);
        else if (name.EndsWith("4")) File.WriteAllBytes(path, new byte[] { 0, 0, 0, 16, 116, 107, 104, 100, 0, (byte)w, 0, 0, 0, (byte)h, 0, 0 });
        else using (var b = new Bitmap(w, h)) b.Save(path, ImageFormat.Png);
    }

    string Label(int slice)
    {
        Slices[slice].Hover();
        Scene.Frames(1);
        // Videos show "Loading..." at first, so this waits for the final label.
        Until(() => Scene.Wheel.selectedEmoteName.text != "Loading...");
        return Scene.Wheel.selectedEmoteName.text;
    }

    bool Aiming()
    {
        // Leaves the scroll delta at 1; a 0 scroll input for the game means aiming is active.
        Input.mouseScrollDelta = new Vector2(0, 1);
        Scene.Frames(1);
        return Scene.Player.input.scrollInput == 0;
    }

    static readonly FieldInfo Page = typeof(EmoteWheel).GetField("page", BindingFlags.NonPublic | BindingFlags.Instance);
    string Pages => Page.GetValue(Scene.Wheel) + " of " + Scene.Wheel.pages;

    /// <summary>
    /// Puts the game's wheel on page 1 of 4, so tests can check that closing restores it.
    /// </summary>
    void GamePage() { Scene.Wheel.pages = 4; Page.SetValue(Scene.Wheel, 1); }

    [Fact]
    public void HoldingTheKeyOpensOurWheelWithTheFolderSortedIgnoringCase()
    {
        // e.txt holds a PNG but is left out by its extension; the others sort ignoring case.
        foreach (string name in new[] { "D.apng", "b.PNG", "c.Mp4", "A.gif", "e.txt" }) Make(name, 8, 8);
        Open();
        Assert.True(Scene.Root.activeSelf);
        Assert.False(Scene.Gui.wheelActive);
        Assert.Equal("A.gif b.PNG c.Mp4 D.apng", string.Join(" ", Array.ConvertAll(new[] { 0, 1, 2, 3 }, Label)));
        // Four files fill slices 0 to 3, so slice 4 cannot be chosen.
        Assert.False(Slices[4].button.interactable);
        Slices[4].Hover();
        Input.SetKey(KeyCode.G, false);
        Scene.Frames(1);
        // Releasing over the empty slice closed the wheel, and opening again reads the folder
        // anew, so the new file shows.
        Make("e.gif");
        Open();
        Assert.Equal("e.gif", Label(4));
    }

    [Fact]
    public void OtherwiseTheGamesUpdateKeepsRunning()
    {
        Make("a.png", empty: true);
        Input.SetKey(KeyCode.G, true);
        // Ten frames of holding do not open the wheel.
        Scene.Frames(10);
        Assert.False(Scene.Player.data.usingEmoteWheel);
        Input.SetKey(KeyCode.G, false);
        Scene.Frames(1);
        // A press made while a window blocks input does not open the wheel later, even when held
        // on.
        Scene.Gui.windowBlockingInput = true;
        Open();
        Scene.Gui.windowBlockingInput = false;
        Scene.Frames(30);
        Assert.False(Scene.Player.data.usingEmoteWheel);
        // The game's wheel key still works, and while its wheel is up ours does not open.
        Input.SetKey(KeyCode.R, true);
        Scene.Frames(1);
        Assert.True(Scene.Gui.wheelActive);
        Input.SetKey(KeyCode.G, false);
        Scene.Frames(1);
        Open();
        Assert.False(Scene.Player.data.usingEmoteWheel);
        Input.SetKey(KeyCode.R, false);
        Input.SetKey(KeyCode.G, false);
        // With fewer than eight slices our wheel does not open, and nothing is logged as an error.
        Array.Resize(ref Scene.Wheel.slices, 7);
        Scene.Frames(1);
        Open();
        Assert.False(Scene.Player.data.usingEmoteWheel);
        Input.SetKey(KeyCode.R, true);
        Scene.Frames(1);
        Assert.True(Scene.Gui.wheelActive);
        Assert.DoesNotContain("Error", Log.ToString());
    }

    [Fact]
    public void FifteenFilesPageThroughThreePages()
    {
        // Only the last file is 40 by 20, so its icon shows the letterbox.
        for (int i = 0; i < 15; i++) Make($"f{i:00}.png", i == 14 ? 40 : 1, i == 14 ? 20 : 1);
        Open();
        // Seven files per page and slice 7 for the plus: 15 files need pages of 7, 7 and 1.
        Assert.Equal("0 of 3", Pages);
        Assert.False(Scene.Wheel.prevButton.gameObject.activeSelf);
        Assert.True(Scene.Wheel.nextButton.gameObject.activeSelf);
        Scene.Wheel.nextButton.onClick.Invoke();
        Assert.True(Scene.Wheel.prevButton.gameObject.activeSelf);
        Assert.Equal("f07.png", Label(0));
        Assert.Equal("f13.png", Label(6));
        // Slice 7 holds the plus icon, 96 wide.
        Assert.Equal(96, Slices[7].image.GetComponentInChildren<RawImage>().texture.width);
        Scene.Wheel.nextButton.onClick.Invoke();
        Assert.False(Scene.Wheel.nextButton.gameObject.activeSelf);
        Assert.False(Slices[1].button.interactable);
        RawImage icon = Slices[0].image.GetComponentInChildren<RawImage>();
        // The icon stays off until its file is loaded.
        Assert.False(icon.enabled);
        Until(() => icon.enabled);
        Assert.Equal("40x20", icon.texture.width + "x" + icon.texture.height);
        // A 2:1 picture fills the full width and the middle half of the height.
        Assert.Equal(new Vector2(0, .25f), icon.rectTransform.anchorMin);
        Assert.Equal(new Vector2(1, .75f), icon.rectTransform.anchorMax);
    }

    [Fact]
    public void HoveringSetsTheLabel()
    {
        Make("a.png");
        Make("abcdefghijklmnopqrstu.png");
        Make("b.mp4", 4, 4);
        Make("c.png", empty: true);
        Open();
        Slices[2].Hover();
        Scene.Frames(1);
        // The video's size is only read on a later frame, so "Loading..." shows first.
        Assert.Equal("Loading...", Scene.Wheel.selectedEmoteName.text);
        // Names over 20 characters keep their first 17 and get "..."; an empty file cannot load;
        // slice 7 is the plus; empty slice 4 has no label.
        Assert.Equal("b.mp4|a.png|abcdefghijklmnopq...|Cannot load file|+  Open folder|",
            string.Join("|", Array.ConvertAll(new[] { 2, 0, 1, 3, 7, 4 }, Label)));
    }

    [Fact]
    public void ReleasingOverAFileClosesAndAimsAtSize()
    {
        Directory.CreateDirectory(ConfigPath);
        File.WriteAllText(Path.Combine(ConfigPath, "evreria.peakgraffiti.cfg"), "[Spray]\nSize = 2\n");
        Make("a.png");
        GamePage();
        Open();
        Slices[0].Hover();
        Input.SetKey(KeyCode.G, false);
        Cursor.lockState = CursorLockMode.Locked;
        Scene.Frames(1);
        Assert.False(Scene.Root.activeSelf);
        Assert.False(Scene.Player.data.usingEmoteWheel);
        // Closing put the game's page back to 1 of 4.
        Assert.Equal("1 of 4", Pages);
        Until(() => Parts().Length > 0);
        // Size = 2 gives a part 2 wide.
        Assert.Equal(2, Parts()[0].bounds.size.x, 2);
        Assert.True(Aiming());
    }

    [Fact]
    public void OtherWaysOutOfTheWheelChooseNothing()
    {
        Make("a.png");
        // Moving off the slice before releasing, Escape and a right click each close the wheel
        // without a choice.
        foreach (Action close in new Action[] {
            () => { Slices[0].Dehover(); Input.SetKey(KeyCode.G, false); },
            () => Input.SetKey(KeyCode.Escape, true),
            () => Input.SetMouseButton(1, true) })
        {
            Open();
            Slices[0].Hover();
            close();
            Scene.Frames(1);
            Assert.False(Scene.Root.activeSelf);
            Input.SetKey(KeyCode.G, false);
            Input.SetKey(KeyCode.Escape, false);
            Input.SetMouseButton(1, false);
            Assert.False(Aiming());
        }
        Open();
        Slices[4].Hover();
        // A left click over the empty slice keeps the wheel open.
        Input.SetMouseButton(0, true);
        Scene.Frames(1);
        Assert.True(Scene.Root.activeSelf);
        Input.SetMouseButton(0, false);
        Slices[0].Hover();
        Scene.Frames(1);
        // A left click over a file chooses it at once.
        Input.SetMouseButton(0, true);
        Assert.True(Aiming());
        Assert.False(Scene.Root.activeSelf);
    }

    [Fact]
    public void TheGamesHoverAndChooseRunOnItsOwnWheelOnly()
    {
        Make("a.png");
        Input.SetKey(KeyCode.R, true);
        Scene.Frames(1);
        Slices[0].Hover();
        // On the game's own wheel, Hover and choosing keep the game's behaviour and play its
        // emote.
        Assert.Equal("Wave", Scene.Wheel.selectedEmoteName.text);
        Input.SetKey(KeyCode.R, false);
        Scene.Frames(1);
        Assert.Equal("Wave", Scene.Player.lastEmote);
        Scene.Player.lastEmote = null;
        Open();
        Slices[0].Hover();
        Input.SetKey(KeyCode.G, false);
        Scene.Frames(1);
        // Choosing from our wheel plays no emote.
        Assert.Null(Scene.Player.lastEmote);
        Assert.True(Aiming());
    }

    [Fact]
    public void DisablingThePluginClosesTheWheelAndRestoresTheGamesPage()
    {
        GamePage();
        Open();
        // Disabling closes the wheel at once, without a frame step, and restores the game's page.
        Scene.Plugin.enabled = false;
        Assert.False(Scene.Root.activeSelf);
        Assert.False(Scene.Player.data.usingEmoteWheel);
        Assert.Equal("1 of 4", Pages);
    }

    [Fact]
    public void ChoosingThePlusCreatesAndOpensTheFolder()
    {
        Directory.Delete(Scene.Folder);
        Open();
        // The folder is deleted again while the wheel is open, so choosing the plus must create it
        // itself.
        Directory.Delete(Scene.Folder);
        Slices[7].Hover();
        Input.SetKey(KeyCode.G, false);
        Scene.Frames(1);
        Assert.True(Directory.Exists(Scene.Folder));
        // Opening the folder logs a Win32Exception as an error, yet the wheel still closes.
        Assert.Contains("[Error  :P.E.A.K_Graffiti] System.ComponentModel.Win32Exception", Log.ToString());
        Assert.False(Scene.Root.activeSelf);
        Assert.False(Scene.Player.data.usingEmoteWheel);
    }
}
