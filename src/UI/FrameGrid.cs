namespace MunShot.UI
{
	/// <summary>
	/// The composition grids that can be drawn over the frame.
	/// </summary>
	public enum FrameGrid
	{
		/// <summary>
		/// None is zero, so an unset grid draws nothing.
		/// </summary>
		None,
		Thirds,
		Centre,
		GoldenRatio
	}
}
