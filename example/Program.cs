// Starts the game stand-in with both mods: loads the baseline level, turns Auto Sling on in the OpenSling
// menu as a user would, runs a few seconds and prints what the scene shows of each gun's sling.
// Usage: dotnet run --project example [UserData folder]   (default: ./UserData)
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using OpenSlingExample;
using StandIn;
using UnityEngine;

var userData = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "UserData");
Host.Start(userData);
Scene.Register();
Host.LoadMods(typeof(OpenSling.Main).Assembly, typeof(OpenSlingFusion.Main).Assembly);
Host.LoadLevel(Scene.Baseline);
Host.Run(1f);

var page = Page.Root.GetPage("OpenSling");
var auto = page.Get<BoolElement>("Auto Sling Guns");
Console.WriteLine($"> BoneMenu > OpenSling > Auto Sling Guns was {(auto.Value ? "on" : "off")}; turning it on");
auto.Set(true);
Host.Run(4f);
// A self test started by its flag file runs on until it ends (it quits the game when asked to).
while (MelonCoroutines.Any && !Host.Quitting && Time.time < 900f) Host.Frame();

// The straps the mod draws, each matched to the gun nearest to it.
var guns = UnityEngine.Object.FindObjectsOfType<Gun>().ToList();
var straps = UnityEngine.Object.FindObjectsOfType<MeshFilter>()
    .Where(f => f.name == "Strap" && f.sharedMesh != null && f.sharedMesh.vertexCount > 0)
    .ToLookup(f => guns.OrderBy(g => Vector3.Distance(f.sharedMesh.bounds.center, g.transform.position)).First());
foreach (var gun in guns)
{
    var strap = straps[gun].FirstOrDefault();
    var lowest = strap?.sharedMesh.vertices.Min(v => v.y);
    Console.WriteLine(strap == null
        ? $"> {gun.name} at {gun.transform.position}: no sling"
        : $"> {gun.name} at {gun.transform.position}: sling, strap mesh {strap.sharedMesh.vertexCount} vertices, " +
          $"lowest strap point {lowest:0.000} m against the floor at 0.000 m");
}
Host.Quit();
