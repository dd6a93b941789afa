using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Thins and fades the explosion particles of the grenade and bomb
    // launcher rounds, which otherwise cover most of the screen.
    public static class Smoke
    {
        // Weapon types of the two launchers.
        const int GrenadeLauncher = 9;
        const int BombLauncher = 15;

        // The whole switch, toggled by Command.
        public static bool On = true;

        // Largest particle size, as a share of the screen.
        const float MaxScreen = 0.35f;

        // Size factor for cloud particles.
        const float SizeScale = 0.55f;

        // Alpha factor for the cloud particles' color keys.
        const float AlphaScale = 0.5f;

        static bool _broken;

        // A fault turns the thinning off for good, leaving explosions stock.
        public static void OnExplosion(GameObject explosion, int weaponType)
        {
            Scorch.Fix(explosion);
            if (!On || _broken || explosion == null ||
                (weaponType != GrenadeLauncher && weaponType != BombLauncher))
            {
                return;
            }
            try
            {
                foreach (var renderer in explosion.GetComponentsInChildren<ParticleRenderer>(true))
                {
                    if (renderer.maxParticleSize > MaxScreen)
                    {
                        renderer.maxParticleSize = MaxScreen;
                    }
                    if (IsCloud(renderer.sharedMaterial))
                    {
                        var spawn = renderer.GetComponent<ParticleEmitter>();
                        if (spawn != null)
                        {
                            spawn.minSize *= SizeScale;
                            spawn.maxSize *= SizeScale;
                        }
                        var animator = renderer.GetComponent<ParticleAnimator>();
                        if (animator != null)
                        {
                            var keys = animator.colorAnimation;
                            for (var i = 0; i < keys.Length; i++)
                            {
                                ref var color = ref keys[i];
                                color.a = color.a * AlphaScale;
                            }
                            animator.colorAnimation = keys;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                _broken = true;
                Debug.LogWarning("[CCNetcode] smoke thinning off, explosions stay stock: " + error.Message);
            }
        }

        // Smoke, snow and fire materials, matched by name.
        static bool IsCloud(Material material)
        {
            if (material == null)
            {
                return false;
            }
            var name = material.name;
            return name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("snowgun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // "on" or "off" as the second argument sets the switch; the
        // settings are logged either way.
        public static bool Command(object[] args)
        {
            if (args.Length > 1 && args[1] != null)
            {
                var word = args[1].ToString().Trim().ToLowerInvariant();
                if (word == "on" || word == "off")
                {
                    On = word == "on";
                }
            }
            Debug.Log("[CCNetcode] smoke " + (On ? "on" : "off") +
                (_broken ? " (broken)" : "") + ": grenade and bomb launchers, at most " +
                MaxScreen + " of the screen, smoke, fire and snow cloud size x" +
                SizeScale + ", alpha x" + AlphaScale);
            return false;
        }
    }
}
