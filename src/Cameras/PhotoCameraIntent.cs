using UnityEngine;

namespace MunShot.Cameras
{
	/// <summary>
	/// What the player asks of the photo camera in one frame.
	/// </summary>
	public struct PhotoCameraIntent
	{
		public Vector2 Move;
		public float Steps;
		public Vector2 Look;
		public float Roll;
		/// <summary>
		/// Fast and Slow are separate flags, so both can be set together.
		/// </summary>
		public bool Fast;
		public bool Slow;
		public bool Level;
	}
}
