// The host's part: loads the plug-in as BepInEx does, runs the game's start-up, and prints
// what the game would show of each core.
using BepInEx;
using Lanvirio.Cores;
using UnityEngine;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
// The loader adds each plug-in to its manager object, which wakes it.
new GameObject("BepInEx_Manager").AddComponent<CoresPlugin>();
GameStartup.Run();

Localization words = Localization.instance;
Console.WriteLine();
foreach (CoreTier tier in Enum.GetValues<CoreTier>())
{
    if (tier == CoreTier.None) continue;
    GameObject prefab = ZNetScene.instance.GetPrefab(CoreInfo.ToPrefab(tier));
    ItemDrop drop = prefab.GetComponent<ItemDrop>();
    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
    Console.WriteLine($"{tier} {prefab.name}: {words.Localize(shared.m_name)}");
    Console.WriteLine($"  {words.Localize(shared.m_description).Replace("\n", "\n  ")}");
    Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item == drop);
    string station = recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "no station";
    Console.WriteLine($"  recipe at {station} level {recipe.m_minStationLevel}: "
        + string.Join(", ", recipe.m_resources.Select(q => q.m_amount + " " + q.m_resItem.name)));
    Sprite icon = shared.m_icons[0];
    Console.WriteLine($"  icon {icon.rect.width}x{icon.rect.height}");
    Console.WriteLine("  parts: " + string.Join(", ", prefab.GetComponentsInChildren<Transform>(true)
        .Where(t => t != prefab.transform).Select(t => t.name)));
}

// What the game does when cores lie on the ground: one of each in the world, the camera close
// by, frames run by the engine.
var lying = new List<GameObject>();
foreach (CoreTier tier in Enum.GetValues<CoreTier>())
    if (tier != CoreTier.None)
        lying.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(CoreInfo.ToPrefab(tier)), new Vector3(lying.Count - 3f, 0f, 0f), Quaternion.identity));
Console.WriteLine("\nUp close:");
Frames(40, 10);
Camera.main.transform.position = new Vector3(0f, 1.5f, -100f);
Console.WriteLine("\nFar away:");
Frames(20, 10);

// Runs frames of a tenth of a second, printing every core every so many frames.
void Frames(int count, int every)
{
    for (int frame = 1; frame <= count; frame++)
    {
        Engine.Frame(0.1f);
        if (frame % every != 0) continue;
        Console.WriteLine($"t={Time.time:0.0}s");
        foreach (GameObject core in lying) Console.WriteLine("  " + Live(core));
    }
}

// What the live parts of a core wrote: the crystal's glow, the lamp, each drawing's alpha and
// cutoff, the veins showing and the particles.
string Live(GameObject core)
{
    var block = new MaterialPropertyBlock();
    Transform crystal = core.transform.Find("model/nif_core_crystal");
    crystal.GetComponent<Renderer>().GetPropertyBlock(block);
    Light lamp = core.GetComponentInChildren<Light>(true);
    string line = $"{core.name.Replace("(Clone)", ""),-10} glow {block.GetColor("_EmissionColor")} lamp {(lamp.enabled ? lamp.intensity.ToString("0.00") : "off")}";
    for (int i = 0; i < crystal.childCount; i++)
    {
        Renderer drawing = crystal.GetChild(i).GetComponent<Renderer>();
        drawing.GetPropertyBlock(block);
        string cut = drawing.sharedMaterial.IsKeywordEnabled("_ALPHATEST_ON") ? block.GetFloat("_Cutoff").ToString("0.00") : "-";
        line += $" | {drawing.name.Replace("nif_core_", "")} a={block.GetColor("_Color").a:0.00} cut={cut}";
    }
    int veins = core.GetComponentsInChildren<Renderer>(true).Count(r => r.name.StartsWith("nif_core_vein_") && r.enabled);
    ParticleSystem[] sheds = core.transform.Find("model/nif_core_fx").GetComponentsInChildren<ParticleSystem>(true);
    return line + $" | veins {veins}/4 | particles {(sheds.All(s => s.isEmitting) ? "emitting" : "stopped")} ({sheds.Sum(s => s.particleCount)} live)";
}
