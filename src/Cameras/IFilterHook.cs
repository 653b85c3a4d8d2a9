using Redux.Rendering;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras
{
	/// <summary>
	/// A per-camera render hook that builds this pipeline's capture passes for one camera.
	/// </summary>
	/// <remarks>
	/// A <see cref="ScriptableRenderPass"/>-based renderer feature draws for every camera its renderer renders, so keeping MunShot out of another camera's picture takes this arrangement: the hook builds passes only for its own camera.
	/// </remarks>
	internal interface IFilterHook : ICameraRenderHook
	{
		/// <summary>The camera this pipeline is building passes for.</summary>
		Camera Camera { get; set; }

		/// <summary>Release what this hook is carrying.</summary>
		void Destroy();
	}
}
