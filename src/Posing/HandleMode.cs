namespace MunShot.Posing
{
	/// <summary>
	/// What the player's drag does to the gizmo's focus: translates it, or turns it.
	/// </summary>
	public enum HandleMode
	{
		/// <summary>
		/// Move is zero, so an unset mode translates.
		/// </summary>
		Move,
		Rotate
	}
}
