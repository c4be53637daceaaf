/*
 * Starts the mod twice on one game folder: the first session checks the startup log, sets Render
 * Scale to 130 and quits, and the second confirms that both the setting and the clean ending were
 * read back.
 */
using Xunit;

namespace RealView.Tests;

[Collection("host")]
public sealed class StartTests
{
    [Fact]
    public void TheModStartsInTheHost_FollowsALevel_AndASecondStartReadsBackItsSettingsAndSession()
    {
        string folder;
        // The first session is disposed before the second one starts, so they never share the
        // host.
        using (var first = new HostSession())
        {
            folder = first.Folder;
            Assert.Contains("RealView 1.3.0 loading", first.Output);
            Assert.Matches(@"Hooked \d+ game graphics methods", first.Output);
            Assert.Contains("Captured game graphics:", first.Output);
            Assert.Contains("RealView ready. URP render scale", first.Output);
            Assert.True(first.Engine.Levels.Loads >= 1);

            Assert.Contains("Custom Graphics >", first.Run("open RealView"));
            Assert.Contains("Render Scale %: 130", first.Run("open Custom Graphics", "set Render Scale % 130"));
            string diagnostics = first.Run("back", "press Tools/Write Diagnostics To Log");
            Assert.Contains("Level loads seen", diagnostics);
            first.Quit();
            // Quit writes state=clean, which the second session reports as "Ended normally".
            Assert.Contains("state=clean", File.ReadAllText(Path.Combine(folder, "UserData/RealView/session.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "UserData/MelonPreferences.cfg")));
        }

        using var second = new HostSession(folder);
        Assert.Contains("Render Scale %: 130", second.Run("open RealView/Custom Graphics"));
        Assert.Contains("Last session: Ended normally", second.Run("back", "open Tools"));
    }
}
