// Stand-in for the game's volumetric clouds (KSP.VolumeCloud): which bodies have cloud layers and whether clouds draw; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace KSP.VolumeCloud
{
    /// <summary>The cloud renderer on a camera; clouds draw only while the game's cloud setting is on.</summary>
    public partial class VolumeCloudRenderer : MonoBehaviour
    {
        /// <summary>The game's graphics setting for volumetric clouds.</summary>
        public static bool CloudsEnabled = true;
        public static bool IsEnabledClouds() => CloudsEnabled;
    }

    /// <summary>A body's cloud layer; listed in <see cref="CloudRenderList"/> while enabled.</summary>
    public partial class CloudRenderHelper : MonoBehaviour
    {
        public string CelestialBodyName;
        void OnEnable() => CloudRenderList.Instance().Add(this);
        void OnDisable() => CloudRenderList.Instance().Remove(this);
    }

    public partial class CloudRenderList
    {
        static readonly CloudRenderList s_instance = new CloudRenderList();
        readonly List<CloudRenderHelper> _helpers = new List<CloudRenderHelper>();

        public static CloudRenderList Instance() => s_instance;
        public int GetCount() => _helpers.Count;
        public CloudRenderHelper GetHelperByIndex(int index) => index >= 0 && index < _helpers.Count ? _helpers[index] : null;
        internal void Add(CloudRenderHelper helper) { if (!_helpers.Contains(helper)) _helpers.Add(helper); }
        internal void Remove(CloudRenderHelper helper) => _helpers.Remove(helper);
    }
}
