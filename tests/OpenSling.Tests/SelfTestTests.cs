/*
 * Runs the mod's built-in self test. With OpenSling_AutoTest.txt saying "quit" in UserData, a
 * restart on the second level is expected to run the test, write a report and quit the game within
 * 300 s. Report lines that don't start with a space are checks, each marked PASS or FAIL. The last
 * line gives their totals, and six named checks must pass.
 */
using OpenSlingExample;
using StandIn;
using Xunit;

namespace OpenSling.Tests;

public class SelfTestTests
{
    [Fact]
    public void WithItsFlagFileTheSelfTestLoadsTheBaselineRunsWritesItsReportAndQuits()
    {
        using var game = new Game();
        File.WriteAllText(Path.Combine(game.UserData, "OpenSling_AutoTest.txt"), "quit");
        game.Start(level: Scene.SecondLevel);
        Host.Run(300f);
        Assert.True(Host.Quitting);

        var report = File.ReadAllLines(Path.Combine(game.UserData, "OpenSling_SelfTest.txt"));
        var checks = report.Where(l => !l.StartsWith(" ")).ToList();
        Assert.True(checks.Count > 20);
        Assert.All(checks, l => Assert.True(l.StartsWith("PASS  ") || l.StartsWith("FAIL  "), l));
        int pass = checks.Count(l => l.StartsWith("PASS")), fail = checks.Count - pass;
        Assert.Equal($"      ===== DONE: {pass} passed, {fail} failed =====", report[^1]);
        foreach (var check in new[] { "rifle got a sling", "pistol didn't (pistols are left alone)", "strap rests on the floor, not through it",
                     "edit is saved", "textures: every style has its picture", "after a level change: textured strap and swivels still draw" })
            Assert.Contains(checks, l => l.StartsWith("PASS  " + check));
    }
}
