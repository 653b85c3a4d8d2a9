using System.IO;
using Xunit;

namespace MunShot.Tests;

/// <summary>
/// The developer pose lab, switched on by the player in the settings file before the game starts, then opened with
/// Alt+L in photo mode, where it poses the selected double.
/// </summary>
public sealed class PoseLabTests
{
    [Fact]
    public void TheLabHoldsAClipOnTheSelectedDoubleAndDumpsItsRig()
    {
        using var f = Flight.Start("[Developer]\nEnable Pose Lab = true\n").Run(
            "key LeftAlt+P", "click bring-in", "menu Valentina Kerman", "frames 20", "key LeftAlt+L",
            "set Search idle", "click MunShot_PoseLab kerbal_idle", "click MunShot_PoseLab Hold", "screen",
            "click MunShot_PoseLab Dump rig", "key LeftAlt+L", "screen");
        string[] screens = f.Printed.Split("> screen");
        Assert.Contains("Label \"Posing: Valentina Kerman's double\"", screens[1]);
        Assert.Contains("Label \"Holding: kerbal_idle @ 0.000s\"", screens[1]);
        Assert.DoesNotContain("[MunShot_PoseLab]", screens[2]);

        string dump = Assert.Single(Directory.GetFiles(Path.Combine(f.DataFolder, "MunShot"), "rig-dump-Valentina_Kerman-*.txt"));
        Assert.Contains("[Info] Pose lab: rig of 'Valentina Kerman' dumped to " + dump, f.Log);
        string text = File.ReadAllText(dump);
        Assert.Contains("Animator: ", text);
        Assert.Contains("kerbal_idle", text);
    }
}
