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
