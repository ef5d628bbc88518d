using Lanvirio.Cores;
using UnityEngine;
using Xunit;

namespace Lanvirio.Cores.Tests;

// A core lying in the world, run frame by frame.
public class LiveTests
{
  private static Renderer Crystal(GameObject core) => core.transform.Find("model/" + CoreShape.CrystalName).GetComponent<Renderer>();
  private static float Glow(GameObject core) => World.Block(Crystal(core), "_EmissionColor").maxColorComponent;
  private static float Full(GameObject core) => Crystal(core).sharedMaterial.GetColor("_EmissionColor").maxColorComponent;
  private static Renderer Drawing(GameObject core, string name) => Crystal(core).transform.Find("nif_core_" + name).GetComponent<Renderer>();
  private static Renderer[] Veins(GameObject core) => core.GetComponentsInChildren<CoreVeins>(true).Select(v => v.GetComponent<Renderer>()).ToArray();
  private static void GoFar() => Camera.main.transform.position = new Vector3(0f, 1.5f, -50f);

  // Job 9: up close the glow beats in its mood and the lamp swings with it; far away it holds.
  [Fact]
  public void GlowPulsesUpCloseAndHoldsFar() => World.Run(GlowPulsesUpCloseAndHoldsFarBody);

  private static void GlowPulsesUpCloseAndHoldsFarBody()
  {
    World.Start();
    GameObject core = World.Lay("HaugrCore");
    Light lamp = core.GetComponentInChildren<Light>(true);
    var glows = new List<float>();
    var lamps = new List<float>();
    World.Frames(5f, () => { glows.Add(Glow(core) / Full(core)); lamps.Add(lamp.intensity); });
    // A heartbeat runs from 0.86 to 1.10 of the full glow, the lamp over 70% of that swing.
    Assert.InRange(glows.Min(), 0.86f, 0.87f);
    Assert.InRange(glows.Max(), 1.09f, 1.1f);
    Assert.InRange(lamps.Max() / lamps.Min(), 1.15f, 1.2f);
    GoFar();
    World.Frames(0.5f);
    Assert.Equal(Full(core), Glow(core), 4);
    World.Frames(3f, () => Assert.Equal(Full(core), Glow(core), 4));
  }

  // By day the glow falls toward a floor set by the bar's brightness, never below DayGlow.
  [Fact]
  public void DayDimsTheGlowDownToTheDayGlowFloor() => World.Run(DayDimsTheGlowDownToTheDayGlowFloorBody);

  private static void DayDimsTheGlowDownToTheDayGlowFloorBody()
  {
    World.Start();
    World.Set("Look", "Movement", false);
    EnvMan.instance.m_debugTimeOfDay = true;
    EnvMan.instance.m_debugTime = 0f;
    GameObject core = World.Lay("HaugrCore");
    World.Frames(1f);
    float full = Full(core);
    Assert.Equal(full, Glow(core), 4);
    EnvMan.instance.m_debugTime = 0.5f;
    World.Frames(1f);
    Assert.Equal(1.4f, Glow(core), 4);
    World.Set("Look", "DayGlow", 0.9f);
    World.Frames(1f);
    Assert.Equal(0.9f * full, Glow(core), 4);
    // Dusk lies between night and day.
    EnvMan.instance.m_debugTime = 0.265f;
    World.Frames(1f);
    Assert.InRange(Glow(core), 0.9f * full + 0.01f, full - 0.01f);
  }

  // Movement off holds the pulse, Brightness scales the glow, Light switches the lamp.
  [Fact]
  public void SettingsHoldScaleAndSwitchTheGlow() => World.Run(SettingsHoldScaleAndSwitchTheGlowBody);

  private static void SettingsHoldScaleAndSwitchTheGlowBody()
  {
    World.Start();
    World.Set("Look", "Movement", false);
    GameObject core = World.Lay("AskaCore");
    Light lamp = core.GetComponentInChildren<Light>(true);
    World.Frames(3f, () => Assert.Equal(Full(core), Glow(core), 4));
    World.Set("Look", "Brightness", 2f);
    World.Frames(0.5f);
    Assert.Equal(2f * Full(core), Glow(core), 4);
    World.Set("Look", "Light", false);
    World.Frames(0.5f);
    Assert.False(lamp.enabled);
    World.Set("Look", "Light", true);
    World.Frames(0.5f);
    Assert.True(lamp.enabled);
  }

  // Job 10: each way of drawing moves over its round, in its own cutoff or alpha.
  [Fact]
  public void EachDrawingWayMovesOverItsRound() => World.Run(EachDrawingWayMovesOverItsRoundBody);

  private static void EachDrawingWayMovesOverItsRoundBody()
  {
    World.Start();
    var drawings = new[] { ("HrimCore", "frost"), ("HaugrCore", "ore"), ("AskaCore", "rafts"), ("FimbulCore", "aurora"), ("EitrCore", "smoke"), ("MyrrCore", "murk") }
      .Select(d => Drawing(World.Lay(d.Item1), d.Item2)).ToArray();
    var cuts = drawings.Select(d => new List<float>()).ToArray();
    var alphas = drawings.Select(d => new List<float>()).ToArray();
    World.Frames(30f, () =>
    {
      for (int i = 0; i < drawings.Length; i++)
      {
        cuts[i].Add(World.Cutoff(drawings[i]));
        alphas[i].Add(World.Block(drawings[i], "_Color").a);
      }
    });
    // creep fills from bare to full and falls back
    Assert.InRange(cuts[0].Min(), 0.18f, 0.19f);
    Assert.InRange(cuts[0].Max(), 0.9f, 0.97f);
    // spread opens to its open state, holds, closes and rests bare
    Assert.Equal(0.30f, cuts[1].Min(), 4);
    Assert.Equal(0.97f, cuts[1].Max(), 4);
    // shift only moves, about the middle
    Assert.InRange(cuts[2].Min(), 0.26f, 0.27f);
    Assert.InRange(cuts[2].Max(), 0.73f, 0.74f);
    // night shows at the crystal's night alone
    Assert.Equal(0f, alphas[3].Min());
    Assert.InRange(alphas[3].Max(), 0.25f, 0.85f);
    // gather comes and goes in full
    Assert.Equal(0f, alphas[4].Min(), 4);
    Assert.Equal(0.9f, alphas[4].Max(), 4);
    // even stays, and writes no cutoff
    Assert.All(alphas[5], a => Assert.Equal(0.7f, a, 4));
    Assert.All(cuts[5], c => Assert.Equal(0f, c));
  }

  // Inside off hides the drawings; far away a drawing is written once and then held.
  [Fact]
  public void InsideHidesTheDrawingsAndFarHoldsThem() => World.Run(InsideHidesTheDrawingsAndFarHoldsThemBody);

  private static void InsideHidesTheDrawingsAndFarHoldsThemBody()
  {
    World.Start();
    Renderer ore = Drawing(World.Lay("HaugrCore"), "ore");
    GameObject aska = World.Lay("AskaCore");
    Renderer hot = Drawing(aska, "hot");
    World.Frames(1f);
    Assert.True(ore.enabled);
    World.Set("Look", "Inside", false);
    World.Frames(0.5f);
    Assert.False(ore.enabled);
    World.Set("Look", "Inside", true);
    World.Frames(0.5f);
    Assert.True(ore.enabled);
    GoFar();
    World.Frames(0.5f);
    float held = World.Cutoff(ore);
    World.Frames(5f, () => Assert.Equal(held, World.Cutoff(ore)));
    // A held drawing that glows with its crystal still dims with it.
    World.Set("Look", "Brightness", 0.5f);
    World.Frames(1f);
    Assert.Equal(Glow(aska) / Full(aska), World.Block(hot, "_EmissionColor").maxColorComponent / hot.GetComponent<CoreInside>().Light.maxColorComponent, 4);
  }

  // Job 11: up close, with Veins on, bright sweeps run through the veins now and then.
  [Fact]
  public void VeinsSweepUpClose() => World.Run(VeinsSweepUpCloseBody);

  private static void VeinsSweepUpCloseBody()
  {
    World.Start();
    Renderer[] veins = Veins(World.Lay("VollrCore"));
    var swept = new HashSet<Renderer>();
    float brightest = 0f;
    World.Frames(30f, () =>
    {
      foreach (Renderer v in veins.Where(v => v.enabled))
      {
        swept.Add(v);
        brightest = Mathf.Max(brightest, World.Block(v, "_MainTex_ST").a);
      }
    });
    Assert.Equal(4, swept.Count);
    Assert.InRange(brightest, 0.5f, 0.75f);
  }

  // With Veins off, or far away, no vein shows.
  [Fact]
  public void VeinsOffOrFarShowNone() => World.Run(VeinsOffOrFarShowNoneBody);

  private static void VeinsOffOrFarShowNoneBody()
  {
    World.Start();
    Renderer[] veins = Veins(World.Lay("VollrCore"));
    World.Set("Look", "Veins", false);
    World.Frames(20f, () => Assert.All(veins, v => Assert.False(v.enabled)));
    World.Set("Look", "Veins", true);
    GoFar();
    World.Frames(20f, () => Assert.All(veins, v => Assert.False(v.enabled)));
  }

  // Job 12: the particle emitters give off particles up close, stop far away and start again.
  [Fact]
  public void ParticlesEmitUpCloseAndStopFar() => World.Run(ParticlesEmitUpCloseAndStopFarBody);

  private static void ParticlesEmitUpCloseAndStopFarBody()
  {
    World.Start();
    GameObject core = World.Lay("AskaCore");
    ParticleSystem[] sheds = core.transform.Find("model/nif_core_fx").GetComponentsInChildren<ParticleSystem>();
    World.Frames(2f);
    Assert.All(sheds, s => Assert.True(s.isEmitting && s.particleCount > 0));
    GoFar();
    World.Frames(4f);
    Assert.All(sheds, s => Assert.False(s.isEmitting));
    Assert.Equal(0, sheds.Sum(s => s.particleCount));
    Camera.main.transform.position = new Vector3(0f, 1.5f, -2f);
    World.Frames(1f);
    Assert.All(sheds, s => Assert.True(s.isEmitting && s.particleCount > 0));
  }
}
