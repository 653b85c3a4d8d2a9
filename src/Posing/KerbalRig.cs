using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing;

// The kerbal's skeleton and meshes, as the game names them, kept in one place
// so every part of posing refers to the same bones.
internal static class KerbalRig
{
    public const string BonePrefix = "bone_kerbal_";

    // Head and neck bones.
    public const string Head = "head";
    public const string Neck = "neck";
    public const string NeckBase = "neck_ach";

    // Suit and face meshes.
    public const string Helmet = "helmet";
    public const string HoseMesh = "mesh_spacesuit_01_hardware";
    public const string EyeMeshPrefix = "mesh_eye_";        // "...mesh_eye_1000"
    public const string EyeballPart = "_ball_";

    // Hair meshes, and the material property holding their tint.
    public const string HairMeshPrefix = "hairstyle_";
    public const string HairColorProperty = "_RandomColor";

    /// <summary>
    /// Returns false with identity for bones not in the table, so callers can tell "no rest pose"
    /// from an identity rest.
    /// </summary>
    public static bool TryGetRest(string bone, out Quaternion rest)
    {
        bool found = RestEulers.TryGetValue(bone, out var eulers);
        rest = found ? Quaternion.Euler(eulers) : Quaternion.identity;
        return found;
    }

    // Thumbs: rest rotations as Euler angles. Left and right thumb_01 are
    // mirrored (L Y 50.18 / R Y 309.82).
    static readonly Dictionary<string, Vector3> RestEulers = new()
    {
        ["l_thumb_01"] = new Vector3(3.34f, 50.18f, 15.06f),
        ["l_thumb_02"] = new Vector3(0f, 350f, 0f),
        ["l_thumb_03"] = new Vector3(0f, 350f, 0f),
        ["r_thumb_01"] = new Vector3(356.66f, 309.82f, 15.06f),
        ["r_thumb_02"] = new Vector3(0f, 10f, 0f),
        ["r_thumb_03"] = new Vector3(0f, 10f, 0f),
    };
}
