/*
 * These tests check what the sling draws, looking under its ViewRoot. Part finds renderers by
 * name, Edit Mode style changes are applied to the rifle crate and left to settle, and timed runs
 * check that an unused sling's view is hidden and comes back. Each test builds its own Game.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using OpenSlingExample;
using StandIn;
using UnityEngine;
using Xunit;

namespace OpenSling.Tests;

/// <summary>The sling's meshes and materials, the Edit Mode markers, and hiding a dropped sling.</summary>
public class DrawingTests
{
    /// <summary>
    /// Inactive children are included because the Pad renderer is switched off for every style but
    /// LeatherPadded.
    /// </summary>
    private static MeshRenderer Part(Sling s, string name)
        => s.ViewRoot.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == name);

    private static Mesh MeshOf(MeshRenderer r) => r.GetComponent<MeshFilter>().sharedMesh;

    [Fact]
    public void EachStyleDrawsItsStrapAndHardwareInItsMaterialsAndTexture()
    {
        using var game = new Game();
        // Held up, so the strap hangs free in the plane across the room.
        Game.Rifle.GetComponent<Rigidbody>().isKinematic = true;
        Game.Rifle.transform.position += Vector3.up;
        Game.AutoSlingOn();
        var expect = new (SlingStyle Style, string Material, string Texture)[]
        {
            (SlingStyle.Black, "OpenSling_Black", "OpenSling_black.jpg"),
            (SlingStyle.Leather, "OpenSling_Leather", "OpenSling_leather.jpg"),
            (SlingStyle.Green, "OpenSling_Green", "OpenSling_green.jpg"),
            (SlingStyle.Brown, "OpenSling_Brown", "OpenSling_brown.jpg"),
            (SlingStyle.LeatherPadded, "OpenSling_Leather", "OpenSling_leather.jpg"),
        };
        foreach (var (style, material, texture) in expect)
        {
            // Each style is applied and given half a second before the sling is looked up and
            // checked.
            EditMode.ApplyTo(Scene.RifleCrate, c => c.Style = style);
            Host.Run(0.5f);
            var s = Game.SlingOf(Game.Rifle);
            var strap = Part(s, "Strap");
            Assert.Equal(material, strap.sharedMaterials[0].name);
            Assert.StartsWith("OpenSling_Thread", strap.sharedMaterials[1].name);
            Assert.Equal(texture, strap.sharedMaterials[0].mainTexture.name);
            // The 192 by 32 size comes from the image header read when the texture is loaded.
            Assert.Equal((192, 32), (strap.sharedMaterials[0].mainTexture.width, strap.sharedMaterials[0].mainTexture.height));
            var mesh = MeshOf(strap);
            Assert.Equal(2, mesh.subMeshCount);
            Assert.NotEmpty(mesh.GetTriangles(0));
            Assert.NotEmpty(mesh.GetTriangles(1));
            // Adding the three components means any NaN or infinity in one of them makes the sum
            // non-finite and fails the check.
            Assert.All(mesh.vertices, v => Assert.True(float.IsFinite(v.x + v.y + v.z)));
            Assert.True(MeshOf(Part(s, "Hardware")).vertexCount > 0);
            Assert.Equal("OpenSling_Metal", Part(s, "Hardware").sharedMaterial.name);

            var pad = Part(s, "Pad");
            Assert.Equal(style == SlingStyle.LeatherPadded, pad.gameObject.activeSelf);
            if (style == SlingStyle.LeatherPadded)
            {
                Assert.True(MeshOf(pad).vertexCount > 0);
                Assert.Equal(new[] { "OpenSling_Suede", "OpenSling_Thread" }, pad.sharedMaterials.Select(m => m.name));
            }
        }
    }

    [Fact]
    public void EditModeMarksTheHeldGunsSwivels()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        var s = Game.SlingOf(Game.Rifle);
        Game.Hold(Game.Rifle, Player.RightHand);
        Host.Run(0.5f);
        // Without Edit Mode no markers exist, even while the gun is held.
        Assert.DoesNotContain(s.ViewRoot.GetComponentsInChildren<Transform>(), t => t.name == "OpenSling_Marker");

        Game.Menu.Get<BoolElement>("Edit Mode").Set(true);
        Host.Run(0.5f);
        var markers = s.ViewRoot.GetComponentsInChildren<Transform>().Where(t => t.name == "OpenSling_Marker").ToList();
        Assert.Equal(2, markers.Count);
        // The markers come in order: the front swivel first, then the back one.
        Assert.Equal(s.Front, markers[0].position);
        Assert.Equal(s.Back, markers[1].position);
        // The markers and the rest of the view add no colliders, even inactive ones.
        Assert.Empty(s.ViewRoot.GetComponentsInChildren<Collider>(true));
    }

    [Fact]
    public void ASlingNobodyUsesIsHiddenAndComesBackWhenHeldOrPulled()
    {
        using var game = new Game();
        // A two-second hide delay keeps the timed runs short. After 2 s unused the view is hidden.
        Settings.TestHideAfterSeconds = 2f;
        Game.AutoSlingOn();
        var s = Game.SlingOf(Game.Rifle);
        Assert.True(s.ViewRoot.activeSelf);
        Host.Run(2f);
        Assert.False(s.ViewRoot.activeSelf);

        Game.Hold(Game.Rifle, Player.RightHand);
        Host.Run(0.3f);
        Assert.True(s.ViewRoot.activeSelf);

        Player.RightHand.DetachObject();
        Host.Run(2.5f);
        Assert.False(s.ViewRoot.activeSelf);
        // Pulling the rifle counts as use, just like holding it, and shows the view again within
        // 0.3 s.
        Game.Rifle.GetComponent<InteractableHost>().IsPulling = true;
        Host.Run(0.3f);
        Assert.True(s.ViewRoot.activeSelf);
    }
}
