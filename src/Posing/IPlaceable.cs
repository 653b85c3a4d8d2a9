using UnityEngine;

namespace MunShot.Posing
{
	/// <summary>
	/// Something in the scene the posing editor can move and turn.
	/// </summary>
	public interface IPlaceable
	{
		/// <summary>The transform that is moved.</summary>
		Transform Root { get; }

		/// <summary>Whether it can be placed right now.</summary>
		bool IsPlaceable { get; }

		/// <summary>Where its centre is, in world space.</summary>
		Vector3 Centre { get; }

		/// <summary>Whether it can be turned.</summary>
		bool CanTurn { get; }
	}
}
