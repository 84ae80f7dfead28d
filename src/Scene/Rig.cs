using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// A hand's grip on a held prop: the grip's centre and shaft direction in world space, and the
    /// finger curl that tightens with the pose.
    /// </summary>
    public sealed class FingerGrip : MonoBehaviour
    {
        public Vector3 center, axis = Vector3.right;
        public Transform[] fingers = new Transform[0];

        public Vector3 GripCenter => transform.TransformPoint(center);
        public Vector3 Across => transform.TransformDirection(axis);

        /// <summary>
        /// Curls each finger joint from a loose 25° to a closed 85° as pose rises, clenching a
        /// little more on the forward swing.
        /// </summary>
        public void Pose(float pose, float swing)
        {
            float curl = 25f + 60f * Mathf.Clamp01(pose) + 10f * Mathf.Clamp01(swing);
            foreach (var f in fingers) if (f) f.localRotation = Quaternion.Euler(curl, 0f, 0f);
        }
    }

    /// <summary>
    /// A cosmic figure's joints and state: its palms, spine, brow and plume tip in world space,
    /// its heat, sky energy, spirit phase and power, and which details TraitStage draws on it.
    /// </summary>
    public sealed class CosmicRig : MonoBehaviour
    {
        public Transform[] spine = new Transform[5];
        public Transform leftPalm, rightPalm, brow, plume;
        public float Heat, SkyEnergy, SpiritPhase, SpiritPower;
        public bool MovingCrest, GrownReptile;

        Vector3 At(Transform t, Vector3 fallback) => t ? t.position : transform.TransformPoint(fallback);
        /// <summary>side is negative for the left palm.</summary>
        public Vector3 Palm(int side) => side < 0 ? At(leftPalm, new Vector3(-.16f, .5f, .05f)) : At(rightPalm, new Vector3(.16f, .5f, .05f));
        public Vector3 Spine(int index) => At(spine[index], new Vector3(0f, .7f - .1f * index, -.05f * index));
        public Vector3 Brow => At(brow, new Vector3(0f, .85f, .06f));
        public Vector3 PlumeEnd => At(plume, new Vector3(0f, 1.05f, -.12f));
    }
}
