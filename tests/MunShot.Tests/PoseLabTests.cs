using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MunShot.Tests;

/// <summary>
/// The developer pose lab, switched on by the player in the settings file before the game starts, then opened with
/// Alt+L. The mod binds its settings once a process, as in the game, so each start is a fresh host process.
/// </summary>
public sealed class PoseLabTests : IDisposable
{
    readonly string _data = Path.Combine(Path.GetTempPath(), "MunShotTests", Guid.NewGuid().ToString("N"));

    /// <summary>Runs the host on a script with the given settings file; returns what it printed.</summary>
    string Host(string settings, params string[] script)
    {
        Directory.CreateDirectory(_data);
        File.WriteAllText(Path.Combine(_data, "MunShot.cfg"), settings);
        string scriptFile = Path.Combine(_data, "script.txt");
        File.WriteAllLines(scriptFile, script);
        string host = typeof(MunShotHost.Host).Assembly.Location;
        var start = new ProcessStartInfo("dotnet", $"\"{host}\" \"{scriptFile}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["MUNSHOT_DATA"] = _data;
        using Process process = Process.Start(start)!;
        string printed = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(120_000));
        return printed;
    }

    public void Dispose()
    {
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    [Fact]
    public void TheLabHoldsAClipOnTheSelectedDoubleAndDumpsItsRig()
    {
        string printed = Host("[Developer]\nEnable Pose Lab = true\n",
            "key LeftAlt+P", "click bring-in", "menu Valentina Kerman", "frames 20", "key LeftAlt+L",
            "set Search idle", "click MunShot_PoseLab kerbal_idle", "click MunShot_PoseLab Hold", "screen",
            "click MunShot_PoseLab Dump rig", "key LeftAlt+L", "screen");
        string[] screens = printed.Split("> screen");
        Assert.Contains("Label \"Posing: Valentina Kerman's double\"", screens[1]);
        Assert.Contains("Label \"Holding: kerbal_idle @ 0.000s\"", screens[1]);
        Assert.DoesNotContain("[MunShot_PoseLab]", screens[2]);

        string dump = Assert.Single(Directory.GetFiles(Path.Combine(_data, "MunShot"), "rig-dump-Valentina_Kerman-*.txt"));
        Assert.Contains("[Info] Pose lab: rig of 'Valentina Kerman' dumped to " + dump, printed);
        string text = File.ReadAllText(dump);
        Assert.Contains("Animator: ", text);
        Assert.Contains("kerbal_idle", text);
    }

    [Fact]
    public void WithoutTheSettingAltLOpensNothing()
    {
        string printed = Host("[Developer]\nEnable Pose Lab = false\n", "key LeftAlt+L", "screen");
        Assert.Contains("> screen", printed);
        Assert.DoesNotContain("[MunShot_PoseLab]", printed);
    }
}
