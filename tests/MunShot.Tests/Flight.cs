using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MunShotHost;
using SpaceWarp2.API.Logging;

namespace MunShot.Tests;

/// <summary>
/// The flight scene with the mod loaded, as the host starts it, keeping the mod's log lines and what the host
/// printed. Photos and settings go to a fresh folder.
/// </summary>
internal sealed class Flight : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _printed = new();

    public readonly List<string> Log = new();
    public readonly MunShotPlugin Plugin;
    public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "MunShotTests", Guid.NewGuid().ToString("N"));

    private Flight(string settings)
    {
        Environment.SetEnvironmentVariable("MUNSHOT_DATA", DataFolder);
        ForgetTheLastGame();
        Directory.CreateDirectory(DataFolder);
        if (settings != null)
            File.WriteAllText(Path.Combine(DataFolder, "MunShot.cfg"), settings);
        SinkLogger.Sink = (level, line) => Log.Add($"[{level}] {line}");
        Console.SetOut(_printed);
        Plugin = Host.Start();
    }

    /// <summary>
    /// The game starts afresh, as in a new process: what the mod keeps for the whole process (the settings it bound,
    /// the copy of the VAB's handles, whose object went with the last scene) is let go.
    /// </summary>
    internal static void ForgetTheLastGame()
    {
        foreach (Type type in new[] { typeof(MunShotSettings), typeof(MunShotPlugin).Assembly.GetType("MunShot.Posing.VabHandleTemplate") })
            foreach (FieldInfo field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                if (!field.IsInitOnly && !field.IsLiteral)
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
    }

    /// <param name="settings">The settings file's text ("[Section]" and "Key = Value" lines), if any.</param>
    public static Flight Start(string settings = null) => new(settings);

    /// <summary>The flight with photo mode opened by its shortcut.</summary>
    public static Flight Open()
    {
        Flight f = Start().Run("key LeftAlt+P", "frames 1");
        Xunit.Assert.True(f.PhotoMode.IsOpen);
        return f;
    }

    /// <summary>Host commands, one a line, as a script gives them.</summary>
    public Flight Run(params string[] commands)
    {
        foreach (string command in commands)
            Host.Run(command);
        return this;
    }

    /// <summary>What the host printed so far, the echoed commands included.</summary>
    public string Printed => _printed.ToString();

    public PhotoMode PhotoMode => Field<PhotoMode>("_photoMode");

    public T Field<T>(string name) =>
        (T)typeof(MunShotPlugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Plugin);

    /// <summary>Leaves the campaign as the game does, so nothing of this flight stays open for the next.</summary>
    public void Dispose()
    {
        Plugin.OnCampaignUnloading();
        Console.SetOut(_console);
        Environment.SetEnvironmentVariable("MUNSHOT_DATA", null);
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
