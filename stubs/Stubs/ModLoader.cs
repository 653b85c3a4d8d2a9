// Stand-in for the mod loader: loads a KerbalMod from its folder the way the loader does.
using System;
using System.IO;
using HarmonyLib;
using I2.Loc;
using Redux.ExtraModTypes;
using SpaceWarp2.API;
using SpaceWarp2.API.Configuration;
using SpaceWarp2.API.Loading;
using SpaceWarp2.API.Logging;
using UnityEngine;

namespace Stubs
{
    public static class ModLoader
    {
        /// <summary>
        /// Makes the mod's object, hands it its metadata, settings and logger, reads its translations, and runs
        /// OnPreInitialized, OnInitialized and the campaign load steps. A fresh game: nothing of an earlier load stays.
        /// </summary>
        public static T Load<T>(string guid, string folder) where T : KerbalMod
        {
            SaveLoad.Clear();
            SpaceWarp2.UI.API.Appbar.Appbar.Buttons.Clear();
            new Harmony(guid).UnpatchAll(guid);
            foreach (string csv in Directory.Exists(Path.Combine(folder, "localizations"))
                         ? Directory.GetFiles(Path.Combine(folder, "localizations"), "*.csv")
                         : Array.Empty<string>())
                LocalizationManager.AddCsv(File.ReadAllText(csv));
            Assets.RegisterFolder(guid, Path.Combine(folder, "Assets"));

            var host = new GameObject(guid);
            UnityEngine.Object.DontDestroyOnLoad(host);
            T mod = host.AddComponent<T>();
            mod.SWMetadata = new ModMetadata { Guid = guid, Folder = new DirectoryInfo(folder) };
            mod.SWConfiguration = new ConfigFile(Path.Combine(Application.persistentDataPath, guid + ".cfg"));
            var logger = new SinkLogger();
            mod.SWLogger = logger;

            mod.OnPreInitialized();
            mod.OnInitialized();
            mod.OnPostInitialized();
            SaveLoad.RunCampaignPhase(CampaignPhase.Loading, null);
            SaveLoad.RunCampaignPhase(CampaignPhase.Loaded, null);
            return mod;
        }
    }
}
