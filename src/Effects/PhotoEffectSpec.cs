using System;

namespace MunShot.Effects
{
	/// <summary>
	/// What each <see cref="PhotoEffectKind"/> is made of: the game's effect prefab, how long the
	/// effect runs, the size it starts at, and its name and group in the menu.
	/// </summary>
	public sealed class PhotoEffectSpec
	{
		private const string NameKeyPrefix = "MunShot/Effect/";
		private const string GroupKeyPrefix = "MunShot/EffectGroup/";

		/// <summary>One per kind, in the order of <see cref="PhotoEffectKind"/>.</summary>
		private static readonly PhotoEffectSpec[] Specs =
		{
			new PhotoEffectSpec(PhotoEffectKind.Explosion, PhotoEffectGroup.Explosions, "Effects/Explosion.prefab", 3f, 1f),
			new PhotoEffectSpec(PhotoEffectKind.SpaceExplosion, PhotoEffectGroup.Explosions, "Effects/ExplosionSpace.prefab", 2.5f, 1f),
			new PhotoEffectSpec(PhotoEffectKind.SolidFuelExplosion, PhotoEffectGroup.Explosions, "Effects/ExplosionSolidFuel.prefab", 4f, 1.5f),
			new PhotoEffectSpec(PhotoEffectKind.Impact, PhotoEffectGroup.Explosions, "Effects/Impact.prefab", 2f, 1f),
			new PhotoEffectSpec(PhotoEffectKind.LaunchSmoke, PhotoEffectGroup.SmokeAndFire, "Effects/LaunchSmoke.prefab", 8f, 2f),
			new PhotoEffectSpec(PhotoEffectKind.Fire, PhotoEffectGroup.SmokeAndFire, "Effects/Fire.prefab", 5f, 1f),
			new PhotoEffectSpec(PhotoEffectKind.Steam, PhotoEffectGroup.SmokeAndFire, "Effects/Steam.prefab", 6f, 1f),
			new PhotoEffectSpec(PhotoEffectKind.Sparks, PhotoEffectGroup.Small, "Effects/Sparks.prefab", 1.5f, 0.5f),
			new PhotoEffectSpec(PhotoEffectKind.GasPuff, PhotoEffectGroup.Small, "Effects/GasPuff.prefab", 1f, 0.5f)
		};

		public PhotoEffectKind Kind { get; }

		public PhotoEffectGroup Group { get; }

		/// <summary>The translation key of the kind's name: <c>MunShot/Effect/{Kind}</c>.</summary>
		public string NameKey => NameKeyPrefix + Kind;

		/// <summary>Where the game's asset provider has the effect's prefab.</summary>
		public string Address { get; }

		/// <summary>How long the effect runs, in seconds: the furthest its moment goes.</summary>
		public float Length { get; }

		/// <summary>The scale a new effect of this kind starts at.</summary>
		public float DefaultSize { get; }

		private PhotoEffectSpec(PhotoEffectKind kind, PhotoEffectGroup group, string address, float length,
			float defaultSize)
		{
			Kind = kind;
			Group = group;
			Address = address;
			Length = length;
			DefaultSize = defaultSize;
		}

		/// <summary>The spec of a kind; every kind has one.</summary>
		public static PhotoEffectSpec Of(PhotoEffectKind kind)
		{
			int index = (int)kind;
			if (index < 0 || index >= Specs.Length)
				throw new ArgumentOutOfRangeException(nameof(kind), kind, "No photo effect of that kind.");
			return Specs[index];
		}

		/// <summary>The translation key of a group's heading: <c>MunShot/EffectGroup/{group}</c>.</summary>
		public static string GroupNameKey(PhotoEffectGroup group) => GroupKeyPrefix + group;
	}
}
