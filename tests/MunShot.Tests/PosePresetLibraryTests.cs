/*
 * Tests `PosePresetLibrary.LoadFolder` against a new temporary folder for each test. xUnit creates
 * a fresh instance per test, so the constructor makes the folder and `Dispose` deletes it with its
 * contents. Files are written from the `Entry` and `File` templates, warnings are collected
 * through the callback, and the `Poses` folder beside the test assembly stands for the shipped
 * stock data. The tests check load order, skipping of repeated ids, and that a bad file or entry
 * is skipped with one warning naming its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MunShot.Posing;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>Loading the Poses folder: stock file first, custom files by name, bad files and entries skipped.</summary>
public sealed class PosePresetLibraryTests : IDisposable
{
    /// <summary>
    /// `Entry` fills the {0} slots with `Replace`; `string.Format` would choke on the JSON braces.
    /// </summary>
    const string Good = "{\"id\":\"{0}\",\"name\":\"N {0}\",\"ground\":{\"clip\":\"kerbal_idle\"}}";
    static readonly string ShippedPoses = Path.Combine(AppContext.BaseDirectory, "Poses");

    /// <summary>
    /// The Guid makes the folder name unique, so parallel runs never share a folder.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "munshot-poses-" + Guid.NewGuid().ToString("N"));
    readonly List<string> _warnings = new();

    public PosePresetLibraryTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    static string Entry(string id) => Good.Replace("{0}", id);

    static string File(params string[] entries) => "{\"version\":1,\"poses\":[" + string.Join(",", entries) + "]}";

    string Write(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// "stock.json" is the name of the file that loads first.
    /// </summary>
    IReadOnlyList<PosePreset> LoadFolder(string folder = null) =>
        PosePresetLibrary.LoadFolder(folder ?? _folder, "stock.json", _warnings.Add);

    static string[] Ids(IEnumerable<PosePreset> presets) => presets.Select(p => p.Id).ToArray();

    [Fact]
    public void ShippedStockFileLoadsWithoutWarnings()
    {
        var presets = LoadFolder(ShippedPoses);

        Assert.Empty(_warnings);
        // Stand has a ground clip and a jetpack clip at time 0 and no bones. thumbs_up has 3
        // rotations, wink has lashes and 2 moves, and surprised names an eye image.
        Assert.Equal(new[] { "stand", "wave", "thumbs_up", "wink", "surprised" }, Ids(presets));
        var stand = presets[0];
        Assert.Equal(new ClipPose("kerbal_idle", 0), stand.Ground);
        Assert.Equal(new ClipPose("kerbal_jp_idle", 0), stand.Jetpack);
        Assert.Null(stand.Bones);
        Assert.Equal(3, presets[2].Bones.Rotations.Count);
        Assert.True(presets[3].Lashes);
        Assert.Equal(2, presets[3].Bones.Moves.Count);
        Assert.Equal("eyes_wide.png", presets[4].Eyes.Image);
    }

    [Fact]
    public void StockComesFirstThenCustomFilesByNameAndARepeatedIdIsSkipped()
    {
        // notes.txt is ignored because only .json files load. A.json sorts before b.json because
        // uppercase comes first in ordinal order. "A" is kept next to "a", so ids are
        // case-sensitive, while the repeated "a" in b.json is skipped with one warning naming that
        // file.
        Write("stock.json", File(Entry("a"), Entry("b")));
        string later = Write("b.json", File(Entry("c"), Entry("a"), Entry("A")));
        Write("A.json", File(Entry("d")));
        Write("notes.txt", File(Entry("e")));

        var presets = LoadFolder();

        Assert.Equal(new[] { "a", "b", "d", "c", "A" }, Ids(presets));
        string warning = Assert.Single(_warnings);
        Assert.Contains($"'{later}': pose 'a'", warning);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AMissingFolderOrStockFileIsWarnedAbout(bool folderMissing)
    {
        // With the folder missing, nothing loads and the warning says it doesn't exist. With only
        // stock.json missing, the custom file still loads and the warning names stock.json.
        string folder = folderMissing ? Path.Combine(_folder, "gone") : _folder;
        Write("custom.json", File(Entry("c")));

        var presets = LoadFolder(folder);

        Assert.Equal(folderMissing ? Array.Empty<string>() : new[] { "c" }, Ids(presets));
        string warning = Assert.Single(_warnings);
        Assert.Contains(folderMissing ? "doesn't exist" : "stock.json", warning);
    }

    [Theory]
    [InlineData("{ \"version\": 1, \"poses\": [")]
    [InlineData("")]
    [InlineData("[]")]
    [InlineData("{\"poses\":[]}")]
    [InlineData("{\"version\":\"1\",\"poses\":[]}")]
    [InlineData("{\"version\":2,\"poses\":[]}")]
    [InlineData("{\"version\":1}")]
    [InlineData("{\"version\":1,\"poses\":{}}")]
    public void ABadFileIsWarnedAboutAndSkipped(string text)
    {
        Write("stock.json", File(Entry("a")));
        // Each "[]" becomes an array holding a valid entry, so these cases show that the whole
        // file is dropped, not just its empty list. The truncated first case has no "[]" and is
        // written unchanged.
        string bad = Write("custom.json", text.Replace("[]", "[" + Entry("x") + "]"));

        var presets = LoadFolder();

        Assert.Equal(new[] { "a" }, Ids(presets));
        Assert.Contains($"'{bad}'", Assert.Single(_warnings));
    }

    [Theory]
    [InlineData("42", "pose #2")]
    [InlineData("{\"name\":\"X\",\"ground\":{\"clip\":\"c\"}}", "pose #2")]
    [InlineData("{\"id\":{},\"name\":\"X\",\"ground\":{\"clip\":\"c\"}}", "pose #2")]
    [InlineData("{\"id\":\"x\",\"ground\":{\"clip\":\"c\"}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\"}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"eyes\":{\"image\":\"eyes_wide.png\",\"size\":0.5},\"lashes\":true}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"ground\":\"c\"}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"ground\":{\"clip\":{\"a\":1}}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"jetpack\":{\"clip\":[1]}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"ground\":{\"clip\":\"c\",\"time\":-1}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[1,2]}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"rotations\":{\"head\":[0,0,0,0]}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"rotations\":{\"head\":[1e400,0,0]}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"rotations\":{\"head\":[100000000000000000000000000000000000000000,0,0]}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"moves\":{}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"moves\":{\"jaw_d\":[0,0,\"1\"]}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[0,0,5]},\"eyes\":{\"image\":{},\"size\":0.5}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[0,0,5]},\"eyes\":{\"image\":[\"e.png\"],\"size\":0.5}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[0,0,5]},\"eyes\":{\"image\":\"eyes_wide.png\",\"size\":2}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[0,0,5]},\"eyes\":{\"image\":\"sub/eyes_wide.png\",\"size\":0.5}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[0,0,5]},\"eyes\":{\"image\":\"gone.png\",\"size\":0.5}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[0,0,5]},\"eyes\":{\"image\":\"stock.json\",\"size\":0.5}}", "pose 'x'")]
    [InlineData("{\"id\":\"x\",\"name\":\"X\",\"turns\":{\"head\":[0,0,5]},\"lashes\":\"yes\"}", "pose 'x'")]
    public void ABadEntryIsWarnedAboutAndSkipped(string entry, string pose)
    {
        // The eye image is copied in, so the eye cases that name it fail only for their intended
        // reason.
        CopyEyeImage();
        // The bad entry sits second, which is why an entry without a usable id is named "pose #2".
        // Warnings begin with the quoted file path.
        string stock = Write("stock.json", File(Entry("a"), entry, Entry("b")));

        var presets = LoadFolder();

        Assert.Equal(new[] { "a", "b" }, Ids(presets));
        Assert.StartsWith($"'{stock}': {pose}", Assert.Single(_warnings));
    }

    [Fact]
    public void AnEntrysFieldsMakeThePreset()
    {
        CopyEyeImage();
        // The neck quaternion [0,0,0,2] is normalized to the identity, with w of 1. Eyes set
        // without a depth get a depth of 1. Explicit nulls in the second entry count as absent,
        // and a null time reads as 0.
        Write("stock.json", File(
            "{\"id\":\"full\",\"name\":\"Full\",\"jetpack\":{\"clip\":\"kerbal_jp_idle\",\"time\":1.5},"
            + "\"rotations\":{\"head\":[0,90,0],\"neck\":[0,0,0,2]},\"turns\":{\"l_eye_lid_u\":[60,0,0]},"
            + "\"moves\":{\"jaw_d\":[0.01,-2,3]},\"eyes\":{\"image\":\"eyes_wide.png\",\"size\":0.4},\"lashes\":true}",
            "{\"id\":\"clip\",\"name\":\"Clip\",\"ground\":{\"clip\":\"kerbal_idle\",\"time\":null},\"jetpack\":null,"
            + "\"eyes\":null,\"lashes\":null}"));

        var presets = LoadFolder();

        Assert.Empty(_warnings);
        var full = presets[0];
        Assert.Equal("Full", full.Name);
        Assert.Null(full.Ground);
        Assert.Equal(new ClipPose("kerbal_jp_idle", 1.5f), full.Jetpack);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), full.Bones.Rotations["head"]) < 0.01f);
        Assert.True(Quaternion.Angle(Quaternion.identity, full.Bones.Rotations["neck"]) < 0.01f);
        Assert.Equal(1f, full.Bones.Rotations["neck"].w, 5);
        Assert.True(Quaternion.Angle(Quaternion.Euler(60, 0, 0), full.Bones.Turns["l_eye_lid_u"]) < 0.01f);
        Assert.True(Vector3.Distance(new Vector3(0.01f, -2, 3), full.Bones.Moves["jaw_d"]) < 1e-6f);
        // Only rotations, turns and moves were given, so `Positions` is empty rather than null.
        Assert.Empty(full.Bones.Positions);
        Assert.Equal((0.4f, 1f), (full.Eyes.Size, full.Eyes.Depth));
        Assert.True(full.Lashes);
        var clip = presets[1];
        Assert.Equal(new ClipPose("kerbal_idle", 0), clip.Ground);
        Assert.Null(clip.Jetpack);
        // An entry with clips alone has null `Bones` and `Eyes`, and `Lashes` is false.
        Assert.Null(clip.Bones);
        Assert.Null(clip.Eyes);
        Assert.False(clip.Lashes);
    }

    void CopyEyeImage() =>
        System.IO.File.Copy(Path.Combine(ShippedPoses, "eyes_wide.png"), Path.Combine(_folder, "eyes_wide.png"));
}
