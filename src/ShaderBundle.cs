/*
 * Opens the asset bundle from the given folder on the first Get, caches its shaders by name, and
 * returns them only if the graphics device supports them. A failed open is remembered, so later
 * calls return the same reason without trying again.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MoonPhases;

/// <summary>
/// Loads shaders from the moonphases.shaders asset bundle.
/// </summary>
internal static class ShaderBundle
{
    public const string FileName = "moonphases.shaders";

    /// <summary>
    /// Keyed by Shader.name; if two shaders share a name, the later one replaces the earlier.
    /// </summary>
    private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
    private static AssetBundle bundle;
    private static string loadError;

    /// <summary>
    /// Returns the named shader, or null with a reason when it is missing or unsupported.
    /// </summary>
    public static Shader Get(string folder, string name, out string reason)
    {
        reason = null;
        if (!Open(folder, out reason)) return null;
        // A null cached entry counts as missing.
        if (shaders.TryGetValue(name, out var shader) && shader != null)
        {
            if (!shader.isSupported)
            {
                reason = "'" + name + "' does not run on " + SystemInfo.graphicsDeviceType;
                return null;
            }
            return shader;
        }
        reason = "'" + name + "' is missing from " + FileName;
        return null;
    }

    private static bool Open(string folder, out string reason)
    {
        reason = loadError;
        // After the first successful open, the folder argument is ignored.
        if (bundle != null) return true;
        // A stored error stops any retry, and its text has already been copied into reason.
        if (loadError != null) return false;

        string path = Path.Combine(folder, FileName);
        if (!File.Exists(path))
        {
            loadError = reason = FileName + " not found";
            return false;
        }
        bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null)
        {
            loadError = reason = FileName + " could not be opened (built for another Unity version?)";
            return false;
        }
        foreach (var shader in bundle.LoadAllAssets<Shader>())
            if (shader != null) shaders[shader.name] = shader;
        return true;
    }
}
