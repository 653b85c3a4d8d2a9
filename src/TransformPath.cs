using System.Collections.Generic;
using UnityEngine;

namespace MunShot;

/// <summary>
/// A transform's place under one root, as <c>/</c>-joined names.
/// </summary>
internal static class TransformPath
{
    public static string From(Transform root, Transform t)
    {
        var parts = new List<string>();

        // This stops before root, or at the top if t isn't under root. When t is root the result
        // is empty.
        for (; t != null && t != root; t = t.parent)
        {
            parts.Add(t.name);
        }

        // The names are gathered leaf-first. For example, root > Body > Arm gives "Body/Arm".
        parts.Reverse();

        return string.Join("/", parts);
    }
}
