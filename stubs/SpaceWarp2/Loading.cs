// Stand-in for SpaceWarp2's loading API (SpaceWarp2.API.Loading, SpaceWarp2.API.Assets, the mod metadata):
// campaign load steps and the mods' own assets, read from each mod's Assets folder.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace SpaceWarp2.API.Loading
{
    public enum CampaignPhase { Loading, Loaded }

    public static partial class SaveLoad
    {
        static readonly List<(CampaignPhase Phase, string Name, Action<Action> Action)> Steps =
            new List<(CampaignPhase, string, Action<Action>)>();

        public static void AddCampaignLoadAction(string modGuid, string stepName, CampaignPhase phase, Action<Action> action) =>
            Steps.Add((phase, stepName, action));

        /// <summary>Runs the steps of a phase in order, each after the one before has said it is done.</summary>
        public static void RunCampaignPhase(CampaignPhase phase, Action<string> log)
        {
            foreach (var step in Steps.ToArray())
            {
                if (step.Phase != phase) continue;
                bool done = false;
                log?.Invoke(step.Name);
                step.Action(() => done = true);
                for (int frames = 0; !done && frames < 600; frames++)
                    Stubs.Engine.RunFrame();
                if (!done) log?.Invoke($"{step.Name}: never finished");
            }
        }

        public static void Clear() => Steps.Clear();
    }
}

namespace SpaceWarp2.API
{
    /// <summary>What the loader knows of a mod.</summary>
    public sealed partial class ModMetadata
    {
        public string Guid { get; set; }
        public DirectoryInfo Folder { get; set; }
    }

    /// <summary>The mods' own assets, at addresses "&lt;mod&gt;/&lt;file&gt;" in the mod's Assets folder.</summary>
    public static partial class Assets
    {
        static readonly Dictionary<string, string> Folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterFolder(string prefix, string assetsFolder) => Folders[prefix] = assetsFolder;

        /// <summary>Hands the asset to <paramref name="onLoaded"/>, or null when it is missing or unreadable.</summary>
        public static void Load<T>(string address, Action<T> onLoaded, bool optional = false) where T : class
        {
            T asset = null;
            int slash = address.IndexOf('/');
            if (slash > 0 && Folders.TryGetValue(address.Substring(0, slash), out string folder))
            {
                string path = Path.Combine(folder, address.Substring(slash + 1));
                if (File.Exists(path))
                    asset = Read(typeof(T), path) as T;
            }
            if (asset == null && !optional)
                Console.Error.WriteLine($"Asset '{address}' not found");
            onLoaded(asset);
        }

        static object Read(Type type, string path)
        {
            if (type == typeof(VisualTreeAsset))
                return VisualTreeAsset.FromUxml(File.ReadAllText(path));
            if (type == typeof(Shader))
                return Shader.FromSource(Path.GetFileNameWithoutExtension(path), File.ReadAllText(path));
            if (type == typeof(Texture2D))
            {
                var texture = new Texture2D(2, 2) { name = Path.GetFileName(path) };
                return texture.LoadImage(File.ReadAllBytes(path)) ? texture : null;
            }
            if (type == typeof(string))
                return File.ReadAllText(path);
            return null;
        }
    }
}
