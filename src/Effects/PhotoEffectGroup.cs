namespace MunShot.Effects
{
	/// <summary>
	/// The groups the photo effects are listed under.
	/// </summary>
	public enum PhotoEffectGroup
	{
		Explosions,
		SmokeAndFire,
		Small
	}
}
