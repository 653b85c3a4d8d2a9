using UnityEngine;

namespace MunShot.Posing
{
	/// <summary>
	/// A <see cref="IPlaceable"/> that carries a numbered marker and can be picked by a pointer ray.
	/// </summary>
	public interface IMarkedPlaceable : IPlaceable
	{
		/// <summary>The number its marker shows.</summary>
		int Number { get; }

		/// <summary>Show or hide the numbered marker.</summary>
		void ShowMarker(bool shown);

		/// <summary>A point on the object where a pointer ray meets it, when anywhere along the ray does.</summary>
		bool TryPick(Ray ray, out Vector3 point);

		/// <summary>Remove the object from the scene.</summary>
		void Destroy();
	}
}
