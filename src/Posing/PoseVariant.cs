namespace MunShot.Posing
{
	/// <summary>
	/// Which pose the figure is frozen in.
	/// </summary>
	public enum PoseVariant
	{
		/// <summary>Standing, on the ground.</summary>
		Ground,

		/// <summary>Seated in the jetpack, in space.</summary>
		Jetpack
	}
}
