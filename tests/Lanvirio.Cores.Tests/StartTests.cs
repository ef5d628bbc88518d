using Lanvirio.Cores;
using WelmemexCore;
using Xunit;

namespace Lanvirio.Cores.Tests;

public class StartTests
{
  // Job 1: the loader starts the plug-in, its settings land in its config file, the words load.
  [Fact]
  public void StartWritesSettingsAndLoadsWords() => World.Run(StartWritesSettingsAndLoadsWordsBody);

  private static void StartWritesSettingsAndLoadsWordsBody()
  {
    World.Start();
    string file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, CoresPlugin.Guid + ".cfg"));
    foreach (string key in new[] { "Station = Forge", "StationLevel = 1", "Light = true", "Inside = true", "Veins = true", "Movement = true", "Brightness = 1", "DayGlow = 0.5" })
      Assert.Contains(key, file);
    Assert.Equal("Haugr core", Words.T("cores_name_haugr"));
  }

  // A value already in the config file is what the plug-in works with.
  [Fact]
  public void SettingsAreReadFromTheFile() => World.Run(SettingsAreReadFromTheFileBody);

  private static void SettingsAreReadFromTheFileBody()
  {
    World.Start(config: "[Recipe]\nStation = Workbench\nStationLevel = 3\n");
    Recipe recipe = World.RecipeOf("HaugrCore");
    Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
    Assert.Equal(3, recipe.m_minStationLevel);
  }
}
