namespace MunShot.UI
{
	/// <summary>
	/// The photo mode panel's tabs.
	/// </summary>
	internal enum PhotoModeTab
	{
		Kerbals,
		Pose,
		Camera,
		Color,
		Filters,
		Light,
		Fx
	}
}
