using BepInEx.Logging;
using Lanvirio.Cores;
using UnityEngine;
using WelmemexCore;
using Xunit;
using Object = UnityEngine.Object;

namespace Lanvirio.Cores.Tests;

public class ItemsTests
{
  private static ItemDrop.ItemData.SharedData Shared(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

  private static void SameHue(Color expected, Color actual)
  {
    Color.RGBToHSV(expected, out float h1, out _, out _);
    Color.RGBToHSV(actual, out float h2, out _, out _);
    Assert.InRange(Mathf.Abs(h1 - h2), 0f, 0.01f);
  }

  // Job 2: seven cores cloned from their bases, named, described, with resolved recipes at the
  // configured station and level.
  [Fact]
  public void SevenCoresAreRegisteredWithRecipes() => World.Run(SevenCoresAreRegisteredWithRecipesBody);

  private static void SevenCoresAreRegisteredWithRecipesBody()
  {
    World.Start();
    foreach (CoreKind kind in CoreKind.All)
    {
      GameObject prefab = World.Prefab(kind.Prefab);
      Assert.Same(prefab, ObjectDB.instance.GetItemPrefab(kind.Prefab));
      Assert.Same(World.Prefab(kind.Base).transform.Find("model").GetComponent<MeshFilter>().sharedMesh,
        prefab.transform.Find("model").GetComponent<MeshFilter>().sharedMesh);
      Assert.Equal("$cores_name_" + kind.Key, Shared(prefab).m_name);
      Assert.Equal(Words.T("cores_desc_" + kind.Key), Shared(prefab).m_description);
      Recipe recipe = World.RecipeOf(kind.Prefab);
      Assert.Equal("forge", recipe.m_craftingStation.name);
      Assert.Equal(1, recipe.m_minStationLevel);
      Assert.Equal(kind.Needs.Select(n => n.Amount + " " + n.Names[0]), recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
    }
  }

  // A missing ingredient is still asked for under its first name, with a warning and, once,
  // the whole item list.
  [Fact]
  public void MissingIngredientIsAskedForByItsFirstName() => World.Run(MissingIngredientIsAskedForByItsFirstNameBody);

  private static void MissingIngredientIsAskedForByItsFirstNameBody()
  {
    World.Start(h => { Object.Destroy(h.Find("FlametalNew").gameObject); Object.Destroy(h.Find("Copper").gameObject); });
    Piece.Requirement flametal = World.RecipeOf("AskaCore").m_resources[1];
    Assert.Equal("JVLmock_FlametalNew", flametal.m_resItem.name);
    Assert.Equal(5, flametal.m_amount);
    Assert.Equal("JVLmock_Copper", World.RecipeOf("HaugrCore").m_resources[1].m_resItem.name);
    Assert.Contains(World.Logged, l => l.Level == LogLevel.Warning && l.Text.StartsWith("cores: AskaCore ingredient not found under FlametalNew / Flametal yet") && l.Text.EndsWith("Items with 'flametal' in the name: none"));
    Assert.Single(World.Logged, l => l.Text.StartsWith("cores: all 12 items: BlackCore, Crystal, Eitr,"));
  }

  // Job 3: the largest mesh gives way to crystal, casing and light in the kind's tint; the base
  // core keeps its own look.
  [Fact]
  public void CoresAreReshapedAndTintedAndTheBaseIsNot() => World.Run(CoresAreReshapedAndTintedAndTheBaseIsNotBody);

  private static void CoresAreReshapedAndTintedAndTheBaseIsNotBody()
  {
    World.Start();
    foreach (CoreKind kind in CoreKind.All)
    {
      Transform model = World.Prefab(kind.Prefab).transform.Find("model");
      Assert.False(model.GetComponent<MeshRenderer>().enabled);
      MeshRenderer crystal = model.Find(CoreShape.CrystalName).GetComponent<MeshRenderer>();
      Assert.True(crystal.enabled);
      SameHue(kind.Tint, crystal.sharedMaterial.GetColor("_EmissionColor"));
      Assert.NotNull(model.Find(CoreShape.CageName));
      Light lamp = World.Prefab(kind.Prefab).GetComponentInChildren<Light>(true);
      Assert.Equal(kind.Tint, lamp.color);
      Assert.Equal(1.5f * kind.Glow, lamp.intensity, 4);
      ParticleSystem sparks = World.Prefab(kind.Prefab).transform.Find("sparks").GetComponent<ParticleSystem>();
      Assert.Equal(kind.Tint, sparks.main.startColor.color);
    }
    Transform surtling = World.Prefab("SurtlingCore").transform;
    Assert.True(surtling.Find("model").GetComponent<MeshRenderer>().enabled);
    Assert.Null(surtling.Find("model/" + CoreShape.CrystalName));
    Assert.Equal(new Color(1f, 0.45f, 0.1f), surtling.GetComponentInChildren<Light>(true).color);
    Assert.Equal(1.5f, surtling.GetComponentInChildren<Light>(true).intensity);
    Assert.Equal(new Color(1f, 0.45f, 0.1f), surtling.Find("sparks").GetComponent<ParticleSystem>().main.startColor.color);
  }

  // Job 4: the drawings inside, four veins and the kind's particle emitters.
  [Fact]
  public void EachCoreGetsItsDrawingsVeinsAndEmitters() => World.Run(EachCoreGetsItsDrawingsVeinsAndEmittersBody);

  private static void EachCoreGetsItsDrawingsVeinsAndEmittersBody()
  {
    World.Start();
    foreach (CoreKind kind in CoreKind.All)
    {
      GameObject prefab = World.Prefab(kind.Prefab);
      CoreInside[] drawings = prefab.GetComponentsInChildren<CoreInside>(true);
      Assert.Equal(kind.Skins.Select(s => "nif_core_" + s.Name + " " + s.Way), drawings.Select(d => d.name + " " + d.Way));
      Assert.All(drawings, d => Assert.Equal(CoreShape.CrystalName, d.transform.parent.name));
      Assert.Equal(kind.Mood, prefab.GetComponentInChildren<CoreDayGlow>(true).Mood);
      CoreVeins[] veins = prefab.GetComponentsInChildren<CoreVeins>(true);
      Assert.Equal(4, veins.Length);
      Assert.All(veins, v => Assert.True(v.Length > 0f));
      Transform fx = prefab.transform.Find("model/nif_core_fx");
      Assert.NotNull(fx.GetComponent<CoreFx>());
      ParticleSystem[] emitters = fx.GetComponentsInChildren<ParticleSystem>(true);
      Assert.Equal(kind.Sheds.Select(s => "nif_core_fx_" + s.Name + " " + s.Rate), emitters.Select(e => e.name + " " + e.emission.rateOverTime.constant));
    }
  }

  // Job 5: a generated 64 by 64 icon for each core, at the base icon's pixels per unit.
  [Fact]
  public void EachCoreGetsAGeneratedIcon() => World.Run(EachCoreGetsAGeneratedIconBody);

  private static void EachCoreGetsAGeneratedIconBody()
  {
    World.Start();
    foreach (CoreKind kind in CoreKind.All)
    {
      Sprite icon = Assert.Single(Shared(World.Prefab(kind.Prefab)).m_icons);
      Assert.Equal(new Rect(0f, 0f, 64f, 64f), icon.rect);
      Assert.Equal(100f, icon.pixelsPerUnit);
      Assert.NotSame(Shared(World.Prefab(kind.Base)).m_icons[0].texture, icon.texture);
      // The halo in the icon's hue shows just inside its edge.
      SameHue(kind.IconHue ?? Looks.Full(kind.Tint), icon.texture.GetPixel(32, 3));
    }
  }

  // Where the base has no mesh the core keeps its shape and gets the base icon recoloured.
  [Fact]
  public void BaseWithoutMeshKeepsItsShapeAndARecolouredIcon() => World.Run(BaseWithoutMeshKeepsItsShapeAndARecolouredIconBody);

  private static void BaseWithoutMeshKeepsItsShapeAndARecolouredIconBody()
  {
    World.Start(h => Object.Destroy(h.Find("BlackCore/model").GetComponent<MeshFilter>()));
    GameObject hrim = World.Prefab("HrimCore");
    Assert.Null(hrim.GetComponentInChildren<CoreInside>(true));
    Assert.Contains(World.Logged, l => l.Text == "HrimCore: no mesh found on the clone; it keeps the shape it was cloned from");
    Texture2D icon = Shared(hrim).m_icons[0].texture;
    Assert.NotSame(Shared(World.Prefab("BlackCore")).m_icons[0].texture, icon);
    Assert.Equal(0f, icon.GetPixel(0, 0).a);
    SameHue(CoreKind.Of("HrimCore").Tint, icon.GetPixel(32, 32));
    // A base with a mesh is reshaped as before.
    Assert.NotNull(World.Prefab("HaugrCore").GetComponentInChildren<CoreInside>(true));
  }

  // Where the emission map takes the tint and the darkening, the emission colour keeps its old
  // level in white, so a dark kind is not darkened twice.
  [Fact]
  public void ATintedEmissionMapIsDarkenedOnce() => World.Run(ATintedEmissionMapIsDarkenedOnceBody);

  private static void ATintedEmissionMapIsDarkenedOnceBody()
  {
    World.Start(h => Object.Destroy(h.Find("SurtlingCore/model").GetComponent<MeshFilter>()));
    Material vollr = World.Prefab("VollrCore").transform.Find("model").GetComponent<MeshRenderer>().sharedMaterial;
    Assert.Equal(new Color(1.5f, 1.5f, 1.5f, 1.5f), vollr.GetColor("_EmissionColor"));
  }
}
