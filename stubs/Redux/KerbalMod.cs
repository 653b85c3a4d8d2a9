// Stand-in for the mod loader's mod base class (Redux.ExtraModTypes.KerbalMod): what the loader hands a mod.
using System.IO;
using HarmonyLib;
using KSP.Game;
using KSP.Messages;
using SpaceWarp2.API;
using SpaceWarp2.API.Configuration;
using SpaceWarp2.API.Logging;
using UnityEngine;

namespace Redux.ExtraModTypes
{
    public abstract partial class KerbalMod : MonoBehaviour
    {
        public ModMetadata SWMetadata { get; set; }
        public IConfigFile SWConfiguration { get; set; }
        public ILogger SWLogger { get; set; }
        public bool Enabled { get; set; } = true;
        public GameInstance Game => GameManager.Instance?.Game;
        public MessageCenter Messages => Game?.Messages;

        public virtual void OnPreInitialized() { }
        public virtual void OnInitialized() { }
        public virtual void OnPostInitialized() { }
        public virtual void OnCampaignUnloading() { }

        /// <summary>Applies every Harmony patch in the mod's assembly; throws when one fails.</summary>
        public void CreateHarmonyAndPatchAll() => new Harmony(SWMetadata.Guid).PatchAll(GetType().Assembly);
    }
}
