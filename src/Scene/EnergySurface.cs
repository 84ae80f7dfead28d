using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// A burst of sparks thrown off a surface where energy lands: a particle system that emits
    /// count gems of the ink's colour at the given speed, then removes itself.
    /// </summary>
    public sealed class EnergySurface : MonoBehaviour
    {
        float until;

        public static EnergySurface Sparks(Vector3 at, string ink, int count, float speed)
        {
            var burst = new GameObject("Sparks").AddComponent<EnergySurface>();
            burst.transform.position = at;
            var fx = burst.gameObject.AddComponent<ParticleSystem>();
            var main = fx.main;
            main.loop = false; main.maxParticles = count; main.startSpeed = speed; main.startLifetime = .45f;
            main.startColor = Forge.Hex(ink); main.gravityModifier = .6f;
            var emission = fx.emission;
            emission.rateOverTime = 0;
            var renderer = fx.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = Forge.Gem;
            renderer.sharedMaterial = Forge.Metal(ink, .1f, .6f);
            fx.Play();
            burst.until = Time.time + main.startLifetime.Evaluate(0);
            return burst;
        }

        void Update() { if (Time.time >= until) Destroy(gameObject); }
    }
}
