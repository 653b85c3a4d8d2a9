using System;
using System.Globalization;

namespace MunShot.Posing
{
  /// <summary>
  /// A pose held at <see cref="Time"/> in the clip <see cref="ClipName"/>.
  /// </summary>
  [Serializable]
  public readonly struct ClipPose : IEquatable<ClipPose>
  {
    /// <summary>
    /// The name of the clip the pose is held in.
    /// </summary>
    public string ClipName { get; }

    /// <summary>
    /// Where in the clip the pose is held, in seconds from its start.
    /// </summary>
    public float Time { get; }

    /// <summary>
    /// default(ClipPose) skips these checks and has a null ClipName.
    /// </summary>
    public ClipPose(string clipName, float time)
    {
      if (string.IsNullOrEmpty(clipName)) throw new ArgumentException("A clip pose needs a clip name.", nameof(clipName));
      // NaN is checked separately because NaN < 0 is false.
      if (float.IsNaN(time) || time < 0f) throw new ArgumentOutOfRangeException(nameof(time), time, "A clip pose's time must be zero or more.");
      // ToString uses the invariant culture, so a pose of "wave" at 1.5 reads "wave @ 1.500s"
      // whatever the locale.
      ClipName = clipName;
      Time = time;
    }

    /// <summary>A pose is the same pose as the other when they hold the same clip at the same time.</summary>
    public bool Equals(ClipPose other) => ClipName == other.ClipName && Time.Equals(other.Time);

    /// <inheritdoc />
    public override bool Equals(object obj) => obj is ClipPose other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(ClipName, Time);

    /// <inheritdoc />
    public override string ToString() => ClipName + " @ " + Time.ToString("0.000", CultureInfo.InvariantCulture) + "s";
  }
}
