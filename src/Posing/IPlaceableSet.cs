using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing
{
	/// <summary>
	/// Somewhere a click can be picked between the things in it.
	/// </summary>
	public interface IPlaceableSet
	{
		/// <summary>Everything in the set, alive.</summary>
		IEnumerable<IPlaceable> Placeables { get; }

		/// <summary>Whether <paramref name="placeable"/> is in this set.</summary>
		bool Holds(IPlaceable placeable);

		/// <summary>What a pointer ray lands on in this set, and where.</summary>
		IPlaceable PickPlaceable(Ray ray, out Vector3 point);

		/// <summary>Select <paramref name="placeable"/> in place of whatever the set had selected.</summary>
		bool SelectPlaceable(IPlaceable placeable);
	}
}
