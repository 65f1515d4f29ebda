/*
 * Tests aiming and placing sprays through the Host helpers: Aim picks the first file from the
 * wheel and leaves one preview part, Click and Place fix it, and Parts finds every part named
 * "Graffiti" in the scene. Each test then changes input, cursor lock, surfaces, config or the
 * clock and steps frames before checking the parts' position, size, colour, parent and lifetime.
 * Panel adds more surfaces that share the wall's mesh, and Area measures how much surface a part
 * covers, which shows how a decal is split.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public sealed class AimTests : Host
{
    GameObject Panel(Vector3 at, float scale = 1)
    {
        // The filter and the collider get the same mesh as the wall, so rays hit the panel and
        // decals are clipped against it just as on the wall, only moved and scaled.
        var panel = new GameObject("Panel", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
        panel.transform.position = at;
        panel.transform.localScale = Vector3.one * scale;
        panel.GetComponent<MeshFilter>().sharedMesh = panel.GetComponent<MeshCollider>().sharedMesh =
            Scene.Wall.GetComponent<MeshFilter>().sharedMesh;
        return panel;
    }

    static float Area(MeshRenderer part)
    {
        Mesh mesh = part.GetComponent<MeshFilter>().sharedMesh;
        // Vertices are moved to world space first, so the part's own scale and its parent's
        // transform count toward the area.
        Vector3[] v = mesh.vertices.Select(part.transform.localToWorldMatrix.MultiplyPoint3x4).ToArray();
        int[] t = mesh.triangles;
        // Half the cross product's length is one triangle's area; the 1.2 by .6 preview, for
        // example, sums to .72.
        return Enumerable.Range(0, t.Length / 3).Sum(i => Vector3.Cross(v[t[3 * i + 1]] - v[t[3 * i]], v[t[3 * i + 2]] - v[t[3 * i]]).magnitude / 2);
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < .01f, $"{expected} != {actual}");

    [Fact]
    public void AimLaysTheTintedPreviewThroughTheCentreWhenLockedElseTheMouse()
    {
        MeshRenderer part = Aim().Single();
        // The preview is tinted and partly see-through; after placing it turns white (see the
        // placing test).
        Assert.Equal(new Color(.46f, .76f, 1, .57f), part.sharedMaterial.color);
        Assert.Same(Scene.Wall.transform, part.transform.parent);
        // While the cursor is locked this mouse position is ignored and the ray goes through the
        // screen centre.
        Input.mousePosition = new Vector3(1200, 540);
        Scene.Frames(1);
        // The part sits just in front of the surface at z 5; its size is the default Size of 1.2
        // by half that for the 2:1 picture from Aim.
        Near(new Vector3(0, 0, 4.994f), part.bounds.center);
        Near(new Vector3(1.2f, .6f, 0), part.bounds.size);
        Cursor.lockState = CursorLockMode.None;
        Scene.Frames(1);
        // Viewport x .625 at 60° and 16:9 meets z 5 at x 1.283.
        Near(new Vector3(1.283f, 0, 4.994f), part.bounds.center);
    }

    [Fact]
    public void ScrollScalesByOneTwelvePerNotchWithinTenthAndFour()
    {
        // The wall is tripled so that the widest part, 4 wide, still lies on it.
        Scene.Wall.transform.localScale = new Vector3(3, 3, 1);
        MeshRenderer part = Aim().Single();
        // The first notch gives 1.2 × 1.12 = 1.344; +30 notches would pass 4 and are clamped, and
        // -60 would go below .1 and are clamped.
        foreach (var (notches, width) in new[] { (1, 1.344f), (30, 4), (-60, .1f) })
        {
            Input.mouseScrollDelta = new Vector2(0, notches);
            Scene.Frames(1);
            Assert.Equal(width, part.bounds.size.x, 3);
        }
    }

    [Fact]
    public void NothingIsAimedWithinHalfAMetre()
    {
        Aim();
        // At .45 the surface is too close, so even the preview vanishes; at .55 it comes back, so
        // aiming went on.
        Scene.Wall.transform.position = new Vector3(0, 0, .45f);
        Scene.Frames(1);
        Assert.Empty(Parts());
        Scene.Wall.transform.position = new Vector3(0, 0, .55f);
        Scene.Frames(1);
        Assert.Single(Parts());
    }

    [Fact]
    public void ExcludedLayersAndHeldItemsAreSkipped()
    {
        GameObject board = Panel(new Vector3(0, 0, 3));
        // On layer 5 the board in front is ignored and the ray reaches the wall behind it.
        board.layer = 5;
        Assert.Same(Scene.Wall.transform, Aim().Single().transform.parent);
        board.layer = 0;
        Item item = board.AddComponent<Item>();
        // A held item is skipped as well; once nobody holds it, the board in front takes the part.
        item.holderCharacter = Scene.Player;
        Scene.Frames(1);
        Assert.Same(Scene.Wall.transform, Parts().Single().transform.parent);
        item.holderCharacter = null;
        Scene.Frames(1);
        Assert.Same(board.transform, Parts().Single().transform.parent);
    }

    [Fact]
    public void NonReadableMeshGivesTheSamePlacementAsAReadableOne()
    {
        // The readable part's vertices are kept, then the wall gets a copy of its mesh uploaded
        // with markNoLongerReadable, so the next frame must place the part from a mesh whose data
        // cannot be read back.
        Object.Destroy(Scene.Wall.GetComponent<MeshCollider>());
        MeshFilter filter = Scene.Wall.GetComponent<MeshFilter>();
        Mesh quad = filter.sharedMesh;
        Mesh part = Aim().Single().GetComponent<MeshFilter>().sharedMesh;
        Vector3[] readable = part.vertices;
        var gpu = new Mesh { name = "Gpu" };
        gpu.SetVertices(quad.vertices.ToList());
        // The uv of each vertex is its x and y.
        gpu.SetUVs(0, quad.vertices.Select(v => (Vector2)v).ToList());
        gpu.triangles = quad.triangles;
        gpu.UploadMeshData(true);
        filter.sharedMesh = gpu;
        Scene.Frames(1);
        Assert.Equal(readable, part.vertices);
    }

    [Fact]
    public void DecalOverAnEdgeIsSplitIntoPartsUnderEachSurface()
    {
        Aim();
        // The half-size step stands .2 in front of the wall and starts at x .3, so it covers the
        // right end of the preview, which spans -.6 to .6.
        GameObject step = Panel(new Vector3(1.3f, 0, 4.8f), .5f);
        Scene.Frames(1);
        MeshRenderer[] parts = Parts();
        Assert.Equal(2, parts.Length);
        // The step hides the wall's part under it: .9 by .6 m stay on the wall, .3 by .6 m go on the step.
        Assert.Equal(.54f, Area(parts.Single(p => p.transform.parent == Scene.Wall.transform)), 3);
        MeshRenderer front = parts.Single(p => p.transform.parent == step.transform);
        Assert.Equal(.18f, Area(front), 3);
        // The part on the step starts where the step does.
        Assert.Equal(.3f, front.bounds.min.x, 2);
    }

    [Fact]
    public void LeftClickPlacesTheSprayWhiteUnderTheSurfaceAndEndsAiming()
    {
        MeshRenderer part = Place();
        Assert.Equal(Color.white, part.sharedMaterial.color);
        Assert.Same(Scene.Wall.transform, part.transform.parent);
        // Two more frames still find one part, so no new preview appears after placing.
        Scene.Frames(2);
        Assert.Single(Parts());
    }

    [Fact]
    public void ClickAtNothingKeepsAimingAndBoxesTheHintForTwoSeconds()
    {
        Aim();
        Cursor.lockState = CursorLockMode.None;
        // With the cursor free, the ray follows the mouse and misses every surface, so the click
        // places nothing.
        Click();
        Assert.Equal("Aim at a surface in range", GUI.Boxes.Single().text);
        // The hint is still there after about 1.9 seconds and gone once more than two have passed.
        Scene.Frames(1, 1.85f);
        Assert.Single(GUI.Boxes);
        Scene.Frames(1, .2f);
        Assert.Empty(GUI.Boxes);
        // Locking the cursor again brings the preview back, so aiming never ended.
        Cursor.lockState = CursorLockMode.Locked;
        Scene.Frames(1);
        Assert.Single(Parts());
    }

    [Fact]
    public void FailedFileBoxesCannotLoadAndEndsAiming()
    {
        // A file that is not a picture makes the choice fail before any preview exists.
        File.WriteAllText(Path.Combine(Scene.Folder, "a.png"), "not a picture");
        Aim();
        Assert.Equal("Cannot load file", GUI.Boxes.Single().text);
        Input.mouseScrollDelta = new Vector2(0, 1);
        Scene.Frames(1);
        // The scroll reaches the game again, so aiming is over.
        Assert.Equal(1, Scene.Player.input.scrollInput);
    }

    [Fact]
    public void RightClickEndsAimingAndItsButtonIsKeptFromTheGameUntilReleased()
    {
        Aim();
        Input.SetMouseButton(1, true);
        // The right button is still held here, yet the game does not see it.
        Scene.Frames(2);
        Assert.Empty(Parts());
        Assert.False(Scene.Player.input.useSecondaryIsPressed);
        Input.SetMouseButton(1, false);
        Scene.Frames(1);
        // Only a fresh press after release is passed on.
        Input.SetMouseButton(1, true);
        Scene.Frames(1);
        Assert.True(Scene.Player.input.useSecondaryIsPressed);
    }

    [Fact]
    public void EscapeLostFocusTheGamesWheelAndANewCharacterEndAiming()
    {
        // The four exits are Escape, lost focus, the game's wheel key R and a different local
        // character.
        foreach (Action cancel in new Action[] { () => Input.SetKey(KeyCode.Escape, true), () => Application.isFocused = false,
            () => Input.SetKey(KeyCode.R, true), () => Character.localCharacter = new GameObject("Other").AddComponent<Character>() })
        {
            Assert.Single(Aim());
            cancel();
            Scene.Frames(1);
            Assert.Empty(Parts());
            // Every exit is undone and one frame stepped, so the next pass starts from a clean
            // state.
            Input.SetKey(KeyCode.Escape, false);
            Input.SetKey(KeyCode.R, false);
            Application.isFocused = true;
            Character.localCharacter = Scene.Player;
            Scene.Frames(1);
        }
    }

    [Fact]
    public void AimingBlanksOnlyTheLocalCharactersUseScrollAndSlotInput()
    {
        Aim();
        CharacterInput other = new GameObject("Other").AddComponent<Character>().input, local = Scene.Player.input;
        Input.SetMouseButton(0, true);
        Input.mouseScrollDelta = new Vector2(0, 1);
        // Sample makes the other character read the same held button and scroll.
        other.Sample();
        Scene.Frames(1);
        Assert.False(local.usePrimaryIsPressed || local.scrollForwardIsPressed || local.selectSlotForwardWasPressed);
        Assert.Equal(0, local.scrollInput);
        // Both characters got the same input; only the local one is blanked.
        Assert.True(other.usePrimaryIsPressed && other.scrollForwardIsPressed && other.selectSlotForwardWasPressed);
    }

    [Fact]
    public void SprayFadesFromItsExactExpiryOverFiveSeconds()
    {
        Aim();
        // Placed at the next hundred seconds (100 on a fresh clock), lifetime 60.
        double placed = Math.Ceiling(Time.unscaledTimeAsDouble / 100) * 100;
        // Holding the click for the gap to that hundred puts the placement at exactly that time.
        Click((float)(placed - Time.unscaledTimeAsDouble));
        MeshRenderer part = Parts().Single();
        Scene.Frames(1, (float)(placed + 59 - Time.unscaledTimeAsDouble));
        Assert.Equal(1, part.sharedMaterial.color.a);
        Scene.Frames(1, 3);
        // Three seconds later is 62 seconds, two seconds into a five-second fade: alpha 1 - 2/5 =
        // .6.
        Assert.Equal(.6f, part.sharedMaterial.color.a, 3);
    }

    [Fact]
    public void PastMaxSpraysTheOldestStartsFading()
    {
        Directory.CreateDirectory(ConfigPath);
        // With room for one spray, placing a second starts the first fading right away.
        File.WriteAllText(Path.Combine(ConfigPath, "evreria.peakgraffiti.cfg"), "[Spray]\nMaxSprays = 1\n");
        MeshRenderer first = Place(), second = Place();
        Scene.Frames(1, 1);
        // After one second of the five-second fade the alpha is .8; after 5.1 seconds in all, the
        // first is destroyed.
        Assert.Equal(.8f, first.sharedMaterial.color.a, 2);
        Assert.Equal(1, second.sharedMaterial.color.a);
        Scene.Frames(1, 4.1f);
        Assert.False(first);
        Assert.True(second);
    }

    [Fact]
    public void DestroyingTheSurfaceRemovesTheSpray()
    {
        Material material = Place().sharedMaterial;
        Object.Destroy(Scene.Wall);
        Scene.Frames(2);
        // The spray's material goes along with the surface it was on.
        Assert.False(material);
    }

    [Fact]
    public void PartOnAnItemHidesWhileACharacterHoldsIt()
    {
        GameObject board = Panel(new Vector3(0, 0, 3));
        Item item = board.AddComponent<Item>();
        MeshRenderer part = Place();
        Assert.Same(board.transform, part.transform.parent);
        // Hiding looks at trueHolderCharacter, while aiming skipped items through holderCharacter.
        item.trueHolderCharacter = Scene.Player;
        Scene.Frames(1);
        Assert.False(part.enabled);
        item.trueHolderCharacter = null;
        Scene.Frames(1);
        Assert.True(part.enabled);
    }
}
