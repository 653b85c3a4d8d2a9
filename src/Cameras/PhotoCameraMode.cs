namespace MunShot.Cameras
{
	/// <summary>
	/// How the photo camera moves: freely, or orbiting a focus.
	/// </summary>
	public enum PhotoCameraMode
	{
		/// <summary>
		/// Free is zero, so a default mode is free.
		/// </summary>
		Free,
		Orbit
	}
}
