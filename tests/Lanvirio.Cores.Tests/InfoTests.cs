/*
 * Checks how CoreInfo maps core tiers to prefab names, keys, labels and colours, and which prefab
 * names count as ordinary cores, in a game started by World.Start. Input it does not know gets a
 * fallback: None for an unmatched or null prefab name, null prefab for None, an empty key, "No
 * core" as the label, and white as the colour.
 */
using Lanvirio.Cores;
using UnityEngine;
using Xunit;

namespace Lanvirio.Cores.Tests;

public class InfoTests
{
  // Job 13: the tier calls other plug-ins make, with what they give for anything else.
  [Fact]
  public void TierCallsMapPrefabsKeysLabelsAndColours() => World.Run(TierCallsMapPrefabsKeysLabelsAndColoursBody);

  private static void TierCallsMapPrefabsKeysLabelsAndColoursBody()
  {
    World.Start();
    Assert.Equal(CoreTier.L5, CoreInfo.FromPrefab("EitrCore"));
    Assert.Equal(CoreTier.None, CoreInfo.FromPrefab("SurtlingCore"));
    // Prefab matching is case-sensitive, so the lowercase name maps to None.
    Assert.Equal(CoreTier.None, CoreInfo.FromPrefab("eitrcore"));
    Assert.Equal(CoreTier.None, CoreInfo.FromPrefab(null));
    Assert.Equal("FimbulCore", CoreInfo.ToPrefab(CoreTier.L7));
    Assert.Null(CoreInfo.ToPrefab(CoreTier.None));
    Assert.Equal("hrim", CoreInfo.Key(CoreTier.L3));
    Assert.Equal("", CoreInfo.Key((CoreTier)99));
    Assert.Equal("Haugr", CoreInfo.Label(CoreTier.L1));
    Assert.Equal("No core", CoreInfo.Label(CoreTier.None));
    Assert.Equal(new Color(1f, 0.42f, 0.06f), CoreInfo.Colour(CoreTier.L6));
    Assert.Equal(Color.white, CoreInfo.Colour(CoreTier.None));
    Assert.True(CoreInfo.IsOrdinaryCore("Frostcore"));
    Assert.True(CoreInfo.IsOrdinaryCore("BlackCore"));
    Assert.False(CoreInfo.IsOrdinaryCore("HaugrCore"));
  }
}
