using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MunShot.Posing;

/// <summary>
/// Where poses and expressions come from: JSON files in the poses folder. The stock file is loaded
/// first by <see cref="LoadFolder"/>, then every other <c>.json</c> file there in name order. A
/// preset whose id an earlier one already used is skipped, so a stock id isn't replaced.
/// </summary>
public static partial class PosePresetLibrary
{
    /// <summary>
    /// The preset schema version this mod reads.
    /// </summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// Every preset in <paramref name="folder"/>, <paramref name="firstFile"/>'s first and the other
    /// files' after it in name order. A missing folder or stock file is warned about, not thrown.
    /// </summary>
    public static IReadOnlyList<PosePreset> LoadFolder(string folder, string firstFile, Action<string> warn)
    {
        // Every problem below is reported through warn, so a null one is refused up front rather
        // than failing partway through a folder.
        if (warn is null) throw new ArgumentNullException(nameof(warn));

        var presets = new List<PosePreset>();
        // A missing folder gives an empty list, and the caller carries on without presets.
        if (!Directory.Exists(folder))
        {
            warn($"No pose presets: the folder '{folder}' doesn't exist; the mod's install is incomplete.");
            return presets;
        }

        string first = Path.Combine(folder, firstFile);
        // The stock file is left out of this listing by a case-insensitive name match so it is
        // never read twice. Ordinal sorting gives the same order on every machine, whatever the
        // file system returns.
        IEnumerable<string> files = Directory.GetFiles(folder, "*.json")
            .Where(f => !string.Equals(Path.GetFileName(f), firstFile, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
        // Putting the stock file first is what lets its ids win over duplicates. Without it, the
        // other files still load.
        if (File.Exists(first))
            files = new[] { first }.Concat(files);
        else
            warn($"Stock pose presets not found at '{first}'; the mod's install is incomplete.");

        // Ids are compared case-sensitively, so "Wave" and "wave" are two presets.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            foreach (var preset in Load(file, warn))
            {
                // The first preset with an id is kept, and later ones with the same id are
                // dropped.
                if (ids.Add(preset.Id))
                    presets.Add(preset);
                else
                    warn($"'{file}': pose '{preset.Id}' has the same id as one in an earlier file; skipped.");
            }
        }
        return presets;
    }

    /// <summary>
    /// An object of bone names and rotations under <paramref name="key"/>, each either [x, y, z]
    /// Euler angles in degrees or an [x, y, z, w] quaternion, which is normalised. Null if the key
    /// is absent.
    /// </summary>
    private static bool TryReadRotations(JObject entry, string key, string where, Action<string> warn,
        out Dictionary<string, Quaternion> rotations)
    {
        rotations = null;
        var value = entry[key];
        // An absent key and an explicit JSON null both mean "no rotations": true, with a null
        // dictionary.
        if (value is null || value.Type is JTokenType.Null) return true;
        if (value is not JObject bones || !bones.HasValues)
        {
            warn($"{where}: \"{key}\" must be an object of bone names and rotations, with at least one bone; skipped.");
            return false;
        }

        rotations = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        foreach (var bone in bones.Properties())
        {
            // Any element that isn't a number, such as a string or a nested array, makes the whole
            // array unreadable. Integers are accepted as floats.
            float[] numbers = bone.Value is JArray array
                              && array.All(v => v.Type is JTokenType.Float or JTokenType.Integer)
                ? array.Select(v => v.Value<float>()).ToArray()
                : null;
            // One bad bone rejects the whole field, not just that bone.
            if (numbers is null || (numbers.Length != 3 && numbers.Length != 4)
                || numbers.Any(float.IsNaN) || numbers.Any(float.IsInfinity))
            {
                warn($"{where}: {key} '{bone.Name}' must be [x, y, z] Euler angles in degrees "
                   + "or an [x, y, z, w] quaternion; skipped.");
                return false;
            }

            if (numbers.Length == 3)
            {
                rotations[bone.Name] = Quaternion.Euler(numbers[0], numbers[1], numbers[2]);
                continue;
            }

            var q = new Quaternion(numbers[0], numbers[1], numbers[2], numbers[3]);
            // Quaternions are normalised here rather than trusted, for example [0, 0, 0, 2] has
            // length 2 and becomes (0, 0, 0, 1).
            float length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A near-zero quaternion has no direction, and dividing by its length would blow up.
            if (length < 0.0001f)
            {
                warn($"{where}: {key} '{bone.Name}' has a zero quaternion; skipped.");
                return false;
            }
            rotations[bone.Name] = new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }
        return true;
    }

    /// <summary>
    /// An object of bone names and [x, y, z] slides in metres under <c>"moves"</c>. Null if the key
    /// is absent.
    /// </summary>
    private static bool TryReadMoves(JObject entry, string where, Action<string> warn,
        out Dictionary<string, Vector3> moves)
    {
        moves = null;
        var value = entry["moves"];
        if (value is null || value.Type is JTokenType.Null) return true;
        if (value is not JObject bones || !bones.HasValues)
        {
            warn($"{where}: \"moves\" must be an object of bone names and slides, with at least one bone; skipped.");
            return false;
        }

        moves = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        foreach (var bone in bones.Properties())
        {
            float[] numbers = bone.Value is JArray array
                              && array.All(v => v.Type is JTokenType.Float or JTokenType.Integer)
                ? array.Select(v => v.Value<float>()).ToArray()
                : null;
            if (numbers is null || numbers.Length != 3
                || numbers.Any(float.IsNaN) || numbers.Any(float.IsInfinity))
            {
                warn($"{where}: move '{bone.Name}' must be [x, y, z] in metres; skipped.");
                return false;
            }
            moves[bone.Name] = new Vector3(numbers[0], numbers[1], numbers[2]);
        }
        return true;
    }

    /// <summary>
    /// An <c>"eyes"</c> object: an image file in <paramref name="folder"/>, a size and an optional
    /// depth. Null if the key is absent.
    /// </summary>
    private static bool TryReadEyes(JObject entry, string folder, string where, Action<string> warn,
        out EyeStyle eyes)
    {
        eyes = null;
        var value = entry["eyes"];
        if (value is null || value.Type is JTokenType.Null) return true;

        var settings = value as JObject;
        string image = settings?.Value<string>("image");
        var sizeToken = settings?["size"];
        // NaN stands for a missing or non-numeric size, and the range test below rejects it.
        float size = sizeToken is not null && sizeToken.Type is JTokenType.Float or JTokenType.Integer
            ? sizeToken.Value<float>()
            : float.NaN;
        var depthToken = settings?["depth"];
        // Depth defaults to 1 when absent or null. A present value that isn't a number becomes NaN
        // so it is rejected too.
        float depth = depthToken is null || depthToken.Type is JTokenType.Null ? 1f
            : depthToken.Type is JTokenType.Float or JTokenType.Integer ? depthToken.Value<float>()
            : float.NaN;
        // The tests are written as !(x >= a) so that NaN, which fails every comparison, lands
        // here. The bounds are inclusive: a size of 0.1 or 0.95 passes.
        if (string.IsNullOrWhiteSpace(image) || !(size >= 0.1f) || !(size <= 0.95f)
            || !(depth >= 0.5f) || !(depth <= 1.5f))
        {
            warn(where + ": \"eyes\" must be { \"image\": \"<file>.png\", \"size\": <0.1 to 0.95>, "
                 + "\"depth\": <0.5 to 1.5, optional> }; skipped.");
            return false;
        }

        // Only a bare file name is accepted, for example "sub/eyes.png" is refused because the
        // name part differs from the whole.
        if (Path.GetFileName(image) != image)
        {
            warn($"{where}: eye image '{image}' must be a file name in the poses folder, without folders; skipped.");
            return false;
        }

        var texture = LoadImage(Path.Combine(folder, image), out string problem);
        if (texture == null)
        {
            warn($"{where}: eye image '{image}' {problem}; skipped.");
            return false;
        }

        eyes = new EyeStyle(image, texture, size, depth);
        return true;
    }

    /// <summary>
    /// The image at <paramref name="path"/> as a texture, reused while the file's write time is
    /// unchanged; null with <paramref name="problem"/> saying why if it can't be had.
    /// </summary>
    private static Texture2D LoadImage(string path, out string problem)
    {
        problem = null;
        if (!File.Exists(path))
        {
            problem = $"isn't there ('{path}')";
            return null;
        }

        DateTime written = File.GetLastWriteTimeUtc(path);
        // Unity's != null is false for a texture that has been destroyed, so such an entry is
        // reloaded instead of being returned.
        if (Images.TryGetValue(path, out var cached) && cached.Written == written && cached.Texture != null)
            return cached.Texture;

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            problem = $"couldn't be read ({e.Message})";
            return null;
        }

        // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the image.
        // Clamp stops the edges from bleeding into each other.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = Path.GetFileName(path),
            wrapMode = TextureWrapMode.Clamp,
        };
        if (!texture.LoadImage(bytes))
        {
            // A texture that failed to load is destroyed so it isn't left behind.
            UnityEngine.Object.Destroy(texture);
            problem = "isn't a PNG or JPG Unity can read";
            return null;
        }

        Images[path] = (written, texture);
        return texture;
    }

    /// <summary>
    /// A clip pose under <paramref name="key"/>: an object with a <c>"clip"</c> name and an optional
    /// <c>"time"</c> in seconds, zero if left out. Null if the key is absent.
    /// </summary>
    private static bool TryReadVersion(JObject entry, string key, string where,
        Action<string> warn, out ClipPose? pose)
    {
        pose = null;
        var value = entry[key];
        if (value is null || value.Type is JTokenType.Null) return true;
        if (value is not JObject clipEntry)
        {
            warn($"{where}: \"{key}\" must be an object with \"clip\" and \"time\"; skipped.");
            return false;
        }

        string clip = clipEntry.Value<string>("clip");
        if (string.IsNullOrWhiteSpace(clip))
        {
            warn($"{where}: \"{key}\" has no \"clip\"; skipped.");
            return false;
        }

        var timeToken = clipEntry["time"];
        float time = 0f;
        // A time that is left out or null stays at zero seconds.
        if (timeToken is not null && timeToken.Type is not JTokenType.Null)
        {
            if (timeToken.Type is not (JTokenType.Float or JTokenType.Integer))
            {
                warn($"{where}: \"{key}\".time must be a number of seconds; skipped.");
                return false;
            }
            time = timeToken.Value<float>();
            // A JSON NaN or a negative time is rejected, while zero is allowed.
            if (float.IsNaN(time) || time < 0f)
            {
                warn($"{where}: \"{key}\".time is {time}; it must be zero or more; skipped.");
                return false;
            }
        }

        pose = new ClipPose(clip, time);
        return true;
    }

    /// <summary>Loaded images by path, with the write time they were read at.</summary>
    private static readonly Dictionary<string, (DateTime Written, Texture2D Texture)> Images =
        new(StringComparer.OrdinalIgnoreCase);
}
