using UnityEngine;

namespace MunShot.Cameras
{
	/// <summary>
	/// Converts points between the screen and the scene's own picture, once an image-space pass has moved them on screen.
	/// </summary>
	public interface IScreenLens
	{
		/// <summary>Whether there is anything to undo: off, in which case both conversions are the identity.</summary>
		bool Bends { get; }

		/// <summary>Where the scene's own picture put a point that is <paramref name="screen"/> on the screen.</summary>
		Vector2 ToScene(Vector2 screen);

		/// <summary>Where the rendered picture put a point that is <paramref name="scene"/> in the scene's own picture.</summary>
		Vector2 ToScreen(Vector2 scene);
	}
}
