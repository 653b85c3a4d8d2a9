namespace MunShot.Cameras
{
	/// <summary>
	/// The filters the photo look can lay over the picture.
	/// </summary>
	public enum PhotoFilter
	{
		/// <summary>
		/// Old film and space age also set the lift and gain wheels.
		/// </summary>
		None,
		OldFilm,
		SpaceAge,
		CelShaded,
		Ink
	}
}
