namespace MunShot.Capture
{
	/// <summary>
	/// The proportions a photo can be given, each as what is kept of the currently rendered frame rather than as pixel counts.
	/// </summary>
	/// <remarks>
	/// "Full" is the whole picture.
	/// </remarks>
	public enum FrameShape
	{
		/// <summary>
		/// Full is zero, so a default shape keeps the whole picture.
		/// </summary>
		Full,
		Wide16By9,
		Photo3By2,
		Classic4By3,
		Square,
		Cinema21By9,
		Portrait9By16
	}
}
