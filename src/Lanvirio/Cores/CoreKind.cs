/*
 * Holds the fixed table of seven extra core kinds and looks an entry up by tier or by prefab name.
 * Each entry bundles its recipe lines, the creature that drops it, colours, glow and pulse mood,
 * the drawings inside the crystal and the particles it sheds. Every field is set once in the
 * static array and read elsewhere. Both lookups scan the array in order and return null when
 * nothing matches, so callers must handle a missing kind.
 */
using UnityEngine;

namespace Lanvirio.Cores;

/// <summary>
/// The seven cores above the vanilla ones, in tier order.
/// Tier carries the ladder order; prefab is the giving prefab in the pack and
/// the creature the one that drops it.
/// </summary>
internal sealed class CoreKind
{
  /// <summary>
  /// Entries run from L1 to L7 in array order, with each tier listed once. Only vollr sets
  /// ItemTint, Darken and Smothered, only eitr sets IconHue, and hrim leaves Mood at the default
  /// CoreMood value. Skin light colours are often scaled past 1 so they glow. For example, haugr's
  /// ore light (1, 0.55, 0.28) * 2.4 comes to (2.4, 1.32, 0.672).
  /// </summary>
  public static readonly CoreKind[] All = [
    new CoreKind
    {
      // Shed colours are functions of a hue, but not all of them use it. hrim's cold, vollr's tar
      // and smoke, aska's ash and fimbul's snow ignore the hue and return a fixed colour with its
      // own alpha, so a change of Colour does not reach those particles.
      Tier = CoreTier.L1, Prefab = CoreInfo.L1Prefab, Key = "haugr", Base = "SurtlingCore",
      Needs = [ new CoreNeed(1, "core", ["SurtlingCore"]), new CoreNeed(5, "copper", ["Copper"]) ],
      Creature = "enemy_troll", Colour = new Color(1f, 0.78f, 0.28f), Mood = CoreMood.Heartbeat,
      Skins = [ new CoreShape.Skin { Name = "ore", Picture = SkinPicture.Seam, Light = new Color(1f, 0.55f, 0.28f) * 2.4f, Way = SkinWay.Spread, Most = 1f, Size = 0.9f, Round = 20f } ],
      Sheds = [ new CoreShape.Shed { Name = "dust", Colour = hue => CoreShape.With(hue, 0.55f), Rate = 3f, Life = 4f, SizeMin = 0.012f, SizeMax = 0.02f, Spread = 1.7f, VelMin = new Vector3(-0.02f, -0.01f, -0.02f), VelMax = new Vector3(0.02f, 0.02f, 0.02f) } ]
    },
    new CoreKind
    {
      Tier = CoreTier.L2, Prefab = CoreInfo.L2Prefab, Key = "myrr", Base = "SurtlingCore",
      Needs = [ new CoreNeed(1, "core", ["SurtlingCore"]), new CoreNeed(10, "guck", ["Guck"]), new CoreNeed(2, "root", ["Root"]) ],
      Creature = "enemy_abomination", Colour = new Color(0.36f, 0.82f, 0.22f), Mood = CoreMood.Breathing,
      Skins = [
        new CoreShape.Skin { Name = "murk", Picture = SkinPicture.Clouds, Body = new Color(0.02f, 0.05f, 0.02f), Way = SkinWay.Even, DriftDown = 0.03f, Most = 0.7f, Size = 0.8f },
        new CoreShape.Skin { Name = "bubbles", Picture = SkinPicture.Dots, Light = new Color(0.8f, 1f, 0.6f) * 2.2f, Way = SkinWay.Even, DriftAcross = 0.01f, DriftDown = -0.09f, Most = 0.9f, Size = 1.2f, Order = 1 }
      ],
      Sheds = [
        new CoreShape.Shed { Name = "drop", Colour = hue => CoreShape.With(hue * 0.8f, 0.95f), Rate = 0.35f, Life = 1.3f, SizeMin = 0.028f, SizeMax = 0.034f, Spread = 0.5f, Gravity = 0.5f, Streak = true },
        new CoreShape.Shed { Name = "bubbles", Colour = hue => CoreShape.With(hue, 0.6f), Rate = 0.9f, Life = 2.5f, SizeMin = 0.012f, SizeMax = 0.022f, Spread = 1f, VelMin = new Vector3(-0.01f, 0.05f, -0.01f), VelMax = new Vector3(0.01f, 0.1f, 0.01f) }
      ]
    },
    new CoreKind
    {
      Tier = CoreTier.L3, Prefab = CoreInfo.L3Prefab, Key = "hrim", Base = "BlackCore",
      Needs = [ new CoreNeed(1, "core", ["SurtlingCore"]), new CoreNeed(5, "gland", ["FreezeGland"]), new CoreNeed(2, "crystal", ["Crystal"]) ],
      Creature = "enemy_stonegolem", Colour = new Color(0.30f, 0.62f, 1f),
      Skins = [
        new CoreShape.Skin { Name = "frost", Picture = SkinPicture.Frost, Body = new Color(0.82f, 0.9f, 1f), Light = new Color(0.8f, 0.9f, 1f) * 1.3f, Way = SkinWay.Creep, Most = 0.85f, Size = 1.6f }
      ],
      // The vertical velocity is negative on purpose - the cold sinks.
      Sheds = [
        new CoreShape.Shed { Name = "cold", Colour = hue => new Color(0.9f, 0.95f, 1f, 0.14f), Rate = 5f, Life = 3f, SizeMin = 0.12f, SizeMax = 0.2f, Spread = 0.9f, VelMin = new Vector3(-0.03f, -0.12f, -0.03f), VelMax = new Vector3(0.03f, -0.06f, 0.03f) }
      ]
    },
    new CoreKind
    {
      Tier = CoreTier.L4, Prefab = CoreInfo.L4Prefab, Key = "vollr", Base = "SurtlingCore",
      Needs = [ new CoreNeed(1, "core", ["SurtlingCore"]), new CoreNeed(10, "tar", ["Tar"]), new CoreNeed(1, "bjorn", ["UndeadBjornRibcage"]) ],
      Creature = "enemy_unbjorn", Colour = new Color(0.55f, 0.05f, 0.03f),
      ItemTint = new Color(0.42f, 0.03f, 0.02f), Darken = 0.26f, Glow = 3.2f, Smothered = true, Mood = CoreMood.Gutter,
      Skins = [
        new CoreShape.Skin { Name = "tar", Picture = SkinPicture.Runs, Body = new Color(0.01f, 0.01f, 0.01f), Way = SkinWay.Even, DriftAcross = 0.006f, DriftDown = 0.13f, Most = 0.9f, Size = 0.8f },
        new CoreShape.Skin { Name = "tar2", Picture = SkinPicture.Runs, Body = new Color(0.015f, 0.012f, 0.01f), Way = SkinWay.Even, DriftAcross = -0.01f, DriftDown = 0.075f, Most = 0.85f, Size = 1.15f, Order = 1 }
      ],
      Sheds = [
        new CoreShape.Shed { Name = "tar", Colour = hue => new Color(0.03f, 0.025f, 0.02f, 1f), Rate = 0.4f, Life = 1.5f, SizeMin = 0.03f, SizeMax = 0.038f, Spread = 0.5f, Gravity = 0.6f, Streak = true },
        new CoreShape.Shed { Name = "smoke", Colour = hue => new Color(0.08f, 0.07f, 0.07f, 0.35f), Rate = 2f, Life = 3f, SizeMin = 0.06f, SizeMax = 0.12f, Spread = 0.5f, VelMin = new Vector3(-0.03f, 0.08f, -0.03f), VelMax = new Vector3(0.03f, 0.15f, 0.03f) }
      ]
    },
    new CoreKind
    {
      Tier = CoreTier.L5, Prefab = CoreInfo.L5Prefab, Key = "eitr", Base = "BlackCore",
      Needs = [ new CoreNeed(1, "core", ["BlackCore"]), new CoreNeed(10, "eitr", ["Eitr"]) ],
      Creature = "enemy_gjall", Colour = new Color(0.58f, 0.34f, 1f), Mood = CoreMood.Surge,
      Skins = [ new CoreShape.Skin { Name = "smoke", Picture = SkinPicture.Clouds, EitrGlow = CoreShape.SmokeGlow, Way = SkinWay.Gather, DriftAcross = 0.04f, DriftDown = 0.065f, Most = 0.9f, Size = 0.8f } ],
      IconHue = new Color(0.78f, 0.22f, 1f),
      Sheds = [
        new CoreShape.Shed { Name = "mist", Colour = hue => CoreShape.With(hue, 0.16f), Rate = 4f, Life = 3f, SizeMin = 0.1f, SizeMax = 0.18f, Spread = 1.3f, VelMin = new Vector3(-0.04f, -0.02f, -0.04f), VelMax = new Vector3(0.04f, 0.03f, 0.04f) },
        new CoreShape.Shed { Name = "sparks", Colour = hue => CoreShape.With(Color.Lerp(hue, Color.white, 0.5f), 1f), Rate = 3f, Life = 0.25f, SizeMin = 0.015f, SizeMax = 0.03f, Spread = 1.2f, VelMin = new Vector3(-0.5f, -0.5f, -0.5f), VelMax = new Vector3(0.5f, 0.5f, 0.5f), Streak = true }
      ]
    },
    new CoreKind
    {
      Tier = CoreTier.L6, Prefab = CoreInfo.L6Prefab, Key = "aska", Base = "SurtlingCore",
      // Flametal is accepted under either of its prefab names.
      Needs = [ new CoreNeed(1, "core", ["MoltenCore"]), new CoreNeed(5, "flametal", ["FlametalNew", "Flametal"]) ],
      Creature = "enemy_fallenvalkyrie", Colour = new Color(1f, 0.42f, 0.06f), Glow = 1.8f, Mood = CoreMood.Fire,
      Skins = [
        new CoreShape.Skin { Name = "hot", Picture = SkinPicture.Streams, Light = new Color(1f, 0.85f, 0.35f) * 2.6f, Way = SkinWay.Even, DriftAcross = 0.006f, DriftDown = 0.12f, Most = 0.8f, Size = 0.8f, Together = true, Meander = 0.10f, Channel = 0.35f },
        new CoreShape.Skin { Name = "cool", Picture = SkinPicture.Streams2, Light = new Color(0.6f, 0.07f, 0f) * 1.1f, Way = SkinWay.Even, DriftAcross = -0.008f, DriftDown = 0.075f, Most = 0.7f, Size = 1.05f, Order = 1, Together = true, Meander = 0.13f, Channel = 0.30f, Bend = 2f },
        new CoreShape.Skin { Name = "rim", Picture = SkinPicture.Rim, Light = new Color(0.55f, 0.05f, 0f) * 0.9f, Way = SkinWay.Even, DriftAcross = CoreShape.LavaAcross, DriftDown = CoreShape.LavaDown, Most = 0.85f, Size = 0.9f, Order = 2, Together = true, Meander = 0.08f, Channel = 0.30f, Bend = 4f },
        // The rafts of shifting loose plates that ride the dark stream.
        new CoreShape.Skin { Name = "rafts", Picture = SkinPicture.Plates, Body = new Color(0.05f, 0.02f, 0.01f), Way = SkinWay.Shift, DriftAcross = CoreShape.LavaAcross, DriftDown = CoreShape.LavaDown, Most = 1f, Size = 0.9f, Order = 3, Together = true, Meander = 0.08f, Channel = 0.30f, Bend = 4f }
      ],
      Sheds = [
        new CoreShape.Shed { Name = "embers", Colour = hue => CoreShape.With(hue, 1f), Rate = 6f, Life = 2f, SizeMin = 0.012f, SizeMax = 0.025f, Spread = 1f, VelMin = new Vector3(-0.06f, 0.15f, -0.06f), VelMax = new Vector3(0.06f, 0.35f, 0.06f) },
        new CoreShape.Shed { Name = "ash", Colour = hue => new Color(0.45f, 0.43f, 0.42f, 0.6f), Rate = 2.5f, Life = 3.5f, SizeMin = 0.012f, SizeMax = 0.02f, Spread = 1.7f, VelMin = new Vector3(-0.05f, -0.1f, -0.05f), VelMax = new Vector3(0.05f, -0.05f, 0.05f) }
      ]
    },
    new CoreKind
    {
      Tier = CoreTier.L7, Prefab = CoreInfo.L7Prefab, Key = "fimbul", Base = "BlackCore",
      // The frost core is accepted under either casing of its prefab name.
      Needs = [ new CoreNeed(1, "frost", ["FrostCore", "Frostcore"]), new CoreNeed(5, "gold", ["Gold"]) ],
      Creature = "enemy_trollfrost", Colour = new Color(0.90f, 0.94f, 1f), Glow = 2f, Mood = CoreMood.Aurora,
      // The DriftAcross signs are the ribbon directions.
      Skins = [
        new CoreShape.Skin { Name = "aurora", Picture = SkinPicture.Curtain, Light = new Color(0.10f, 1f, 0.45f) * 1.4f, Way = SkinWay.Night, DriftAcross = 0.030f, Most = 0.85f, Size = 0.55f, Wander = 0.09f },
        new CoreShape.Skin { Name = "aurora2", Picture = SkinPicture.Curtain2, Light = new Color(0.10f, 1f, 0.45f) * 1.4f, Way = SkinWay.Night, DriftAcross = -0.045f, Most = 0.60f, Size = 0.55f, Order = 1, Wander = 0.09f },
        new CoreShape.Skin { Name = "aurora3", Picture = SkinPicture.Fringe, Light = new Color(0.60f, 0.25f, 1f) * 1.7f, Way = SkinWay.Night, DriftAcross = 0.03f, Most = 0.8f, Size = 0.55f, Order = 2, Wander = 0.09f }
      ],
      Sheds = [
        new CoreShape.Shed { Name = "snow", Colour = hue => new Color(0.9f, 0.96f, 1f, 0.9f), Rate = 6f, Life = 4f, SizeMin = 0.01f, SizeMax = 0.018f, Spread = 2f, VelMin = new Vector3(0.04f, -0.03f, -0.03f), VelMax = new Vector3(0.10f, 0.00f, 0.03f) }
      ]
    }
  ];

  /// <summary>
  /// The ladder position that Of(CoreTier) matches on. The array keeps the same order, so scanning
  /// All walks the tiers from L1 to L7.
  /// </summary>
  public CoreTier Tier;
  /// <summary>
  /// The name Of(string) compares against with C# string equality, which is ordinal and
  /// case-sensitive. A name that differs only in case finds no kind.
  /// </summary>
  public string Prefab;
  /// <summary>
  /// A short lowercase name for each kind. The same names tag the mood cases in CoreDayGlow's pulse
  /// switch.
  /// </summary>
  public string Key;
  /// <summary>
  /// Either SurtlingCore or BlackCore in this table, and set apart from the need list. For example,
  /// hrim has BlackCore as its Base but its need list asks for SurtlingCore.
  /// </summary>
  public string Base;
  /// <summary>
  /// Each line gives a number, a label and the prefab names accepted for it. Listing two names, as
  /// aska and fimbul do, lets either one match. In every entry the first line is the core itself,
  /// labelled core, or frost for fimbul.
  /// </summary>
  public CoreNeed[] Needs;
  /// <summary>
  /// A lowercase creature key. Each of the seven entries has a different one.
  /// </summary>
  public string Creature;
  /// <summary>
  /// The base render colour. Tint returns it for every kind but vollr, whose ItemTint (0.42, 0.03,
  /// 0.02) takes the place of (0.55, 0.05, 0.03).
  /// </summary>
  public Color Colour;
  /// <summary>Set when the render colour must differ from the icon's - the undead one reads darker.</summary>
  public Color? ItemTint;
  /// <summary>Darkening multiplier for the core's colours - the undead one stays dark.</summary>
  public float Darken = 1f;
  /// <summary>Glow strength of the bars - past 1 is brighter.</summary>
  public float Glow = 1f;
  /// <summary>The undead body reads as black.</summary>
  public bool Smothered;
  /// <summary>The drawings inside the crystal.</summary>
  public CoreShape.Skin[] Skins = [];
  /// <summary>How the crystal's glow pulses.</summary>
  public CoreMood Mood;
  /// <summary>Left at nothing, the render colour is used.</summary>
  public Color? IconHue;
  /// <summary>Particles the core gives off.</summary>
  public CoreShape.Shed[] Sheds = [];
  /// <summary>The tint in the world - the item tint where set, else the colour.</summary>
  public Color Tint => ItemTint ?? Colour;

  /// <summary>
  /// Scans the seven entries in order and returns the one with this tier. Each tier is listed once,
  /// so the first match is the only one.
  /// </summary>
  public static CoreKind Of(CoreTier tier)
  {
    foreach (CoreKind c in All)
      if (c.Tier == tier) return c;
    // Reached only for a tier no entry carries.
    return null;
  }

  /// <summary>
  /// Returns the first entry whose Prefab equals the given name exactly, or null.
  /// </summary>
  public static CoreKind Of(string prefab)
  {
    // Null or empty input returns null before the scan, so it never matches an entry.
    if (string.IsNullOrEmpty(prefab)) return null;
    foreach (CoreKind c in All)
      if (c.Prefab == prefab) return c;
    // No entry had this prefab name, and that includes names that differ only by case.
    return null;
  }
}
