namespace MunShot.Cameras
{
	/// <summary>
	/// The pen and paper colour pairs the ink filter can take.
	/// </summary>
	public enum InkLook
	{
		/// <summary>
		/// PhotoLook gives engaging the Classic colours.
		/// </summary>
		Classic,
		Blueprint,
		Sepia,
		Chalk
	}
}
