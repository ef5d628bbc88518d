using Jotunn.Managers;
using WelmemexCore;
using Xunit;

namespace Lanvirio.Cores.Tests;

public class WordsTests
{
  // Job 14: a line in the player's language, English behind it, "{0}" filled, a missing key
  // shown as itself.
  [Fact]
  public void LinesFollowTheLanguageWithEnglishBehind() => World.Run(LinesFollowTheLanguageWithEnglishBehindBody);

  private static void LinesFollowTheLanguageWithEnglishBehindBody()
  {
    // A key missed before the words load still warns once they have.
    Words.T("cores_nothing");
    World.Start();
    LocalizationManager.Instance.GetLocalization().AddJsonFile("German", "{ \"cores_name_haugr\": \"Haugr-Kern\", \"cores_count\": \"{0} von {1}\" }");
    Localization.instance.SetLanguage("German");
    Assert.Equal("Haugr-Kern", Words.T("cores_name_haugr"));
    Assert.Equal("Myrr core", Words.T("cores_name_myrr"));
    Assert.Equal("2 von 7", Words.T("cores_count", 2, 7));
    // Too few pieces leave the line as it stands.
    Assert.Equal("{0} von {1}", Words.T("cores_count", 2));
    Assert.Equal("cores_nothing", Words.T("cores_nothing"));
    Assert.Single(World.Logged, l => l.Text.Contains("\"cores_nothing\""));
    Words.T("cores_nothing");
    Assert.Single(World.Logged, l => l.Text.Contains("\"cores_nothing\""));
  }
}
