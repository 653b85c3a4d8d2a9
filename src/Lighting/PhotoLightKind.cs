namespace MunShot.Lighting
{
	/// <summary>
	/// The kinds of light that can be placed in a photo.
	/// </summary>
	public enum PhotoLightKind
	{
		/// <summary>
		/// Point is zero, so an unset kind is a point light.
		/// </summary>
		Point,
		Spot
	}
}
