// Stand-in for the game's particle effect prefabs at the addresses the mod's effects load: a particle system (and a child one) each, lasting the effect's length.
using KSP.Assets;
using UnityEngine;

namespace Stubs
{
    public static partial class EffectPrefabs
    {
        /// <summary>Address, name and length in seconds of each effect prefab.</summary>
        static readonly (string Address, string Name, float Length)[] Effects =
        {
            ("Effects/Explosion.prefab", "Explosion", 3f),
            ("Effects/ExplosionSpace.prefab", "ExplosionSpace", 2.5f),
            ("Effects/ExplosionSolidFuel.prefab", "ExplosionSolidFuel", 4f),
            ("Effects/Impact.prefab", "Impact", 2f),
            ("Effects/LaunchSmoke.prefab", "LaunchSmoke", 8f),
            ("Effects/Fire.prefab", "Fire", 5f),
            ("Effects/Steam.prefab", "Steam", 6f),
            ("Effects/Sparks.prefab", "Sparks", 1.5f),
            ("Effects/GasPuff.prefab", "GasPuff", 1f),
        };

        /// <summary>Registers a builder per effect address with the game's asset provider.</summary>
        public static void Register()
        {
            foreach (var (address, name, length) in Effects)
                AssetProvider.RegisterBuilder(address, () => Build(name, length));
        }

        static GameObject Build(string name, float length)
        {
            var root = new GameObject(name);
            System(root, length);
            var trail = new GameObject(name + "_trail");
            trail.transform.SetParent(root.transform, false);
            System(trail, length);
            return root;
        }

        static void System(GameObject on, float length)
        {
            var main = on.AddComponent<ParticleSystem>().main;
            main.duration = length;
            main.loop = false;
            on.AddComponent<ParticleSystemRenderer>();
        }
    }

    public static partial class GamePrefabs
    {
        static partial void RegisterEffects() => EffectPrefabs.Register();
    }
}
