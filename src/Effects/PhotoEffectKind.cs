namespace MunShot.Effects
{
	/// <summary>
	/// The effects that can be placed in a photo.
	/// </summary>
	public enum PhotoEffectKind
	{
		Explosion,
		SpaceExplosion,
		SolidFuelExplosion,
		Impact,
		LaunchSmoke,
		Fire,
		Steam,
		Sparks,
		GasPuff
	}
}
