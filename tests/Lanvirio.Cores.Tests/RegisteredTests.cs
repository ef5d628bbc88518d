using Lanvirio.Cores;
using UnityEngine;
using WelmemexCore;
using Xunit;

namespace Lanvirio.Cores.Tests;

public class RegisteredTests
{
  private static string Description(CoreKind kind) => World.Prefab(kind.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_description;

  // Job 6: a use announced by another plug-in is listed in every core's description, once.
  [Fact]
  public void AnnouncedUsesAreListedInEveryDescription() => World.Run(AnnouncedUsesAreListedInEveryDescriptionBody);

  private static void AnnouncedUsesAreListedInEveryDescriptionBody()
  {
    World.Start();
    CoreInfo.AddUse("Smithing");
    CoreInfo.AddUse("Smithing");
    CoreInfo.AddUse("");
    CoreInfo.AddUse("$item_copper");
    foreach (CoreKind kind in CoreKind.All)
      Assert.Equal(Words.T("cores_desc_" + kind.Key) + "\n\nPowers:\n• Smithing\n• [item_copper]", Description(kind));
  }

  // Job 7: stands that take a surtling core take the seven cores; others stay as they were.
  [Fact]
  public void StandsThatTakeASurtlingCoreTakeTheCores() => World.Run(StandsThatTakeASurtlingCoreTakeTheCoresBody);

  private static void StandsThatTakeASurtlingCoreTakeTheCoresBody()
  {
    World.Start();
    List<ItemDrop> core = World.Prefab("itemstand_core").GetComponentInChildren<ItemStand>(true).m_supportedItems;
    Assert.Equal(new[] { "SurtlingCore" }.Concat(CoreKind.All.Select(k => k.Prefab)), core.Select(d => d.name));
    List<ItemDrop> crystal = World.Prefab("itemstand_crystal").GetComponentInChildren<ItemStand>(true).m_supportedItems;
    Assert.Equal(new[] { "Crystal" }, crystal.Select(d => d.name));
  }

  // Job 8: a changed station or level moves every core recipe; None needs no station; an
  // unknown station changes nothing, not even the level.
  [Fact]
  public void ChangedStationSettingsMoveTheRecipes() => World.Run(ChangedStationSettingsMoveTheRecipesBody);

  private static void ChangedStationSettingsMoveTheRecipesBody()
  {
    World.Start();
    IEnumerable<string> Places() => CoreKind.All.Select(k => World.RecipeOf(k.Prefab)).Select(r => (r.m_craftingStation != null ? r.m_craftingStation.name : "none") + " " + r.m_minStationLevel);
    CoreSettings.Station.Value = "Workbench";
    CoreSettings.StationLevel.Value = 2;
    Assert.All(Places(), p => Assert.Equal("piece_workbench 2", p));
    CoreSettings.Station.Value = "Altar";
    CoreSettings.StationLevel.Value = 4;
    Assert.All(Places(), p => Assert.Equal("piece_workbench 2", p));
    CoreSettings.Station.Value = "None";
    Assert.All(Places(), p => Assert.Equal("none 4", p));
  }
}
