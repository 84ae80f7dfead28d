using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// The scene object of one Fighter. Its values animate the unit's arrival, walk, attack,
    /// recoil, fall and fade, and each frame they drive its CompanyMotion through Sample.
    /// </summary>
    public sealed class Miniature : MonoBehaviour
    {
        const float ArriveTime = .6f, WalkTime = .8f, StrikeTime = .9f, FallTime = .8f;
        public Fighter Unit;
        public CompanyMotion Performer;
        public CosmicRig Character;
        public float SurfaceOpacity = 1f, StormFall, Arrival, Fade = 1f, Swing, Recoil, LabelHeight = 1.1f;
        public Vector3 AttackOffset, RecoilOffset;
        public int DisplayHP;
        public bool UsesStormhorn, UsesTimber;
        /// <summary>
        /// True once the unit has died: it falls, fades and then removes itself.
        /// </summary>
        public bool Dying { get; private set; }
        Vector3 home, walkFrom, strikeLine, recoilLine;
        float walk = -1f, strike = -1f, landAt, fall, step;
        Miniature foe;

        /// <summary>
        /// Places the piece on its tile, facing the other side, and starts its arrival.
        /// </summary>
        internal void Place(Fighter unit, Vector3 at)
        {
            Unit = unit; DisplayHP = unit.HP;
            transform.position = home = at;
            transform.rotation = Quaternion.LookRotation(unit.Side == 0 ? Vector3.right : -Vector3.right);
        }

        /// <summary>
        /// Turns toward the new tile, then walks there over one stride.
        /// </summary>
        internal void Walk(Vector3 to)
        {
            Vector3 line = to - home; line.y = 0;
            if (line.sqrMagnitude < 1e-6f) return;
            Quaternion before = transform.rotation, after = Quaternion.LookRotation(line);
            if (Performer) Performer.PlanHeading(before, after);
            transform.rotation = after;
            walkFrom = home; home = to; walk = 0f;
        }

        /// <summary>
        /// Plans a strike at the foe; the foe is struck when the strike reaches its landing phase.
        /// </summary>
        internal void Strike(Miniature target)
        {
            foe = target;
            strikeLine = target.home - home; strikeLine.y = 0; strikeLine = strikeLine.normalized;
            if (strikeLine.sqrMagnitude > 0) transform.rotation = Quaternion.LookRotation(strikeLine);
            landAt = Performer ? Performer.PlanStrike(home, strikeLine, target.home + Vector3.up * .5f) : .31f;
            if (Performer) { Performer.MeasureContact(Vector3.Distance(home, target.home), target); Performer.Signal(); }
            strike = 0f;
        }

        /// <summary>
        /// Takes a blow from the given direction.
        /// </summary>
        internal void Hit(Vector3 direction)
        {
            Recoil = 1f;
            direction.y = 0; recoilLine = direction.normalized;
            if (Performer) Performer.Struck(direction);
        }

        internal void Die() { Dying = true; }

        void Update()
        {
            float dt = Time.deltaTime;
            Arrival = Mathf.Min(1f, Arrival + dt / ArriveTime);
            StormFall += dt;
            if (walk >= 0f)
            {
                walk += dt / WalkTime; step = Mathf.Repeat(walk, 1f);
                if (walk >= 1f) { walk = -1f; step = 0f; }
            }
            Swing = 0f; AttackOffset = Vector3.zero;
            if (strike >= 0f)
            {
                float before = strike;
                strike += dt / StrikeTime;
                // A wind-up pulls back, then the lunge carries the piece a quarter tile forward.
                Swing = strike < landAt ? -Mathf.Sin(Mathf.PI * strike / Mathf.Max(landAt, .01f)) * .5f : Mathf.Sin(Mathf.PI * Mathf.Clamp01((strike - landAt) / (1f - landAt)));
                AttackOffset = strikeLine * (.25f * Mathf.Max(0f, Swing));
                if (before < landAt && strike >= landAt && foe) foe.Hit(strikeLine);
                if (strike >= 1f) { strike = -1f; Swing = 0f; AttackOffset = Vector3.zero; if (Performer) Performer.ReleaseProp(); }
            }
            if (Performer) Performer.StrikePhase = strike;
            Recoil = Mathf.Max(0f, Recoil - dt * 2.5f);
            RecoilOffset = recoilLine * (.12f * Recoil);
            if (Dying)
            {
                fall = Mathf.Min(1f, fall + dt / FallTime);
                Fade = 1f - fall;
            }
            Vector3 ground = walk >= 0f ? Vector3.Lerp(walkFrom, home, Mathf.SmoothStep(0f, 1f, walk)) : home;
            transform.position = ground + AttackOffset + RecoilOffset;
            if (Performer) Performer.Sample(Time.time, step, Swing, Recoil, Arrival, fall);
            if (Dying && Fade <= 0f) Destroy(gameObject);
        }
    }
}
