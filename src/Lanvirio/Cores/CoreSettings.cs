using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace Lanvirio.Cores;

/// <summary>
/// The plug-in's settings, bound once from its config file and read live.
/// </summary>
internal static class CoreSettings
{
  /// <summary>Beyond this many metres from the camera a core shows no moving detail.</summary>
  private const float Detail = 20f;

  public static ConfigEntry<string> Station;
  public static ConfigEntry<int> StationLevel;
  private static ConfigEntry<bool> _light;
  private static ConfigEntry<bool> _inside;
  private static ConfigEntry<bool> _veins;
  private static ConfigEntry<bool> _movement;
  private static ConfigEntry<float> _brightness;
  private static ConfigEntry<float> _dayGlow;

  public static bool Light => _light.Value;
  public static bool Inside => _inside.Value;
  public static bool Veins => _veins.Value;
  public static bool Movement => _movement.Value;
  public static float Brightness => _brightness.Value;
  public static float DayGlow => _dayGlow.Value;

  public static void Bind(ConfigFile config)
  {
    Station = config.BindConfig("Recipe", "Station", "Forge", "The crafting station the cores are made at (None, Workbench, Forge, ...)");
    StationLevel = config.BindConfig("Recipe", "StationLevel", 1, "The station level the cores need");
    _light = config.BindConfig("Look", "Light", true, "Whether a core gives off light", false);
    _inside = config.BindConfig("Look", "Inside", true, "Whether the drawings inside a crystal show", false);
    _veins = config.BindConfig("Look", "Veins", true, "Whether bright seams sweep through the crystal", false);
    _movement = config.BindConfig("Look", "Movement", true, "Whether the glow pulses; off holds it still", false);
    _brightness = config.BindConfig("Look", "Brightness", 1f, "Multiplies the crystal's glow", false);
    _dayGlow = config.BindConfig("Look", "DayGlow", 0.5f, "The least share of its glow a crystal keeps by day", false);
  }

  /// <summary>
  /// Whether a point lies beyond the detail distance from the camera; with no camera nothing is far.
  /// </summary>
  public static bool Far(Vector3 position)
  {
    Camera eye = Camera.main;
    return eye != null && (position - eye.transform.position).sqrMagnitude > Detail * Detail;
  }
}
