using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MunShot.Posing;

public static partial class PosePresetLibrary
{
    /// <summary>
    /// The presets of one file, <c>{ "version": 1, "poses": [ … ] }</c>, in file order. A file that
    /// can't be read or parsed, or has another schema version, is warned about and gives none; a
    /// bad entry is warned about and skipped. Never throws.
    /// </summary>
    private static IReadOnlyList<PosePreset> Load(string file, Action<string> warn)
    {
        var presets = new List<PosePreset>();
        JToken root;
        try
        {
            root = JToken.Parse(File.ReadAllText(file));
        }
        catch (JsonException e)
        {
            warn($"'{file}' isn't valid JSON ({e.Message}); skipped.");
            return presets;
        }
        catch (Exception e)
        {
            // Locked, gone since it was listed, not allowed: the file is left out either way.
            warn($"'{file}' couldn't be read ({e.Message}); skipped.");
            return presets;
        }

        // Newtonsoft keeps whole numbers as long, and only far larger ones as BigInteger, which
        // can be no version of ours either.
        var version = (root as JObject)?["version"] as JValue;
        if (version is null || version.Type is not JTokenType.Integer)
        {
            warn($"'{file}' must be an object with a whole-number \"version\" and a \"poses\" array; skipped.");
            return presets;
        }
        if (version.Value is not long number || number != SupportedVersion)
        {
            warn($"'{file}' is schema version {version}, but this mod reads version {SupportedVersion}; skipped.");
            return presets;
        }
        if (root["poses"] is not JArray poses)
        {
            warn($"'{file}' has no \"poses\" array; skipped.");
            return presets;
        }

        string folder = Path.GetDirectoryName(file) ?? "";
        for (int i = 0; i < poses.Count; i++)
        {
            var preset = ReadPreset(poses[i], i, file, folder, warn);
            if (preset != null)
                presets.Add(preset);
        }
        return presets;
    }

    /// <summary>
    /// The preset in one entry of a file's <c>"poses"</c>, or null after a warning naming the file
    /// and the pose (by id, or by its place in the list when it has none).
    /// </summary>
    private static PosePreset ReadPreset(JToken token, int index, string file, string folder, Action<string> warn)
    {
        string where = $"'{file}': pose #{index + 1}";
        if (token is not JObject entry)
        {
            warn($"{where} must be an object; skipped.");
            return null;
        }

        // Id and name are checked for text here, as Value<string> would throw on an object or array.
        string id = entry["id"] is JValue { Type: JTokenType.String } idToken ? (string)idToken : null;
        if (string.IsNullOrWhiteSpace(id))
        {
            warn($"{where} has no \"id\" text; skipped.");
            return null;
        }
        where = $"'{file}': pose '{id}'";
        string name = entry["name"] is JValue { Type: JTokenType.String } nameToken ? (string)nameToken : null;
        if (string.IsNullOrWhiteSpace(name))
        {
            warn($"{where} has no \"name\" text; skipped.");
            return null;
        }

        var lashesToken = entry["lashes"];
        bool lashes = false;
        if (lashesToken is not null && lashesToken.Type is not JTokenType.Null)
        {
            if (lashesToken.Type is not JTokenType.Boolean)
            {
                warn($"{where}: \"lashes\" must be true or false; skipped.");
                return null;
            }
            lashes = (bool)lashesToken;
        }

        // The readers warn and return false for what they check. What they don't (a "clip" or an
        // "image" that is an object or array, a number too big for a float) throws, and is caught
        // here naming the field being read.
        string field = "ground";
        try
        {
            if (!TryReadVersion(entry, "ground", where, warn, out ClipPose? ground)) return null;
            field = "jetpack";
            if (!TryReadVersion(entry, "jetpack", where, warn, out ClipPose? jetpack)) return null;
            field = "rotations";
            if (!TryReadRotations(entry, "rotations", where, warn, out Dictionary<string, Quaternion> rotations)) return null;
            field = "turns";
            if (!TryReadRotations(entry, "turns", where, warn, out Dictionary<string, Quaternion> turns)) return null;
            field = "moves";
            if (!TryReadMoves(entry, where, warn, out Dictionary<string, Vector3> moves)) return null;
            field = "eyes";
            if (!TryReadEyes(entry, folder, where, warn, out EyeStyle eyes)) return null;

            // A preset holds something to pose: eyes and lashes alone leave the body as it was.
            BonePose bones = rotations is null && turns is null && moves is null
                ? null
                : new BonePose(rotations, turns, moves, null);
            if (!ground.HasValue && !jetpack.HasValue && bones is null)
            {
                warn($"{where} needs a \"ground\" or \"jetpack\" clip, or \"rotations\", \"turns\" or \"moves\"; skipped.");
                return null;
            }
            return new PosePreset(id, name, ground, jetpack, bones, eyes, lashes);
        }
        catch (InvalidCastException)
        {
            warn($"{where}: \"{field}\" holds a value of the wrong kind, such as an object or array "
                 + "where text belongs, or a number too big; skipped.");
            return null;
        }
        catch (Exception e)
        {
            warn($"{where}: \"{field}\" can't be read ({e.Message}); skipped.");
            return null;
        }
    }
}
