using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// The scene object of one Fighter. Its values animate the unit's arrival, walk, attack,
    /// recoil, fall and fade, and each frame they drive its CompanyMotion through Sample. Its
    /// marks, blade edge and casts go to Radiance from points of its own figure.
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
        internal SpellRadiance Radiance;
        /// <summary>
        /// True once the unit has died: it falls, fades and then removes itself.
        /// </summary>
        public bool Dying { get; private set; }
        Vector3 home, walkFrom, strikeLine, recoilLine;
        float walk = -1f, strike = -1f, landAt, fall, step;
        Miniature foe;
        SpellRadiance.Cast edge, cast;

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
            // A turn of 1° or more skids the trailing foot.
            if (Performer && Vector3.Angle(before * Vector3.forward, line) >= 1f) Mark("Skid", Performer.Sole(false), line.normalized);
            if (Performer) Performer.PlanHeading(before, after);
            transform.rotation = after;
            walkFrom = home; home = to; walk = 0f;
        }

        /// <summary>
        /// Plans a strike at the foe; the foe is struck when the strike reaches its landing phase.
        /// A blade leaves an edge through the strike. Given a kind, the strike delivers a cast of
        /// it, drawn through the wind-up and sent at the landing.
        /// </summary>
        internal void Strike(Miniature target, string kind = null)
        {
            foe = target;
            strikeLine = target.home - home; strikeLine.y = 0; strikeLine = strikeLine.normalized;
            if (strikeLine.sqrMagnitude > 0) transform.rotation = Quaternion.LookRotation(strikeLine);
            Vector3 contact = target.home + Vector3.up * .5f;
            landAt = Performer ? Performer.PlanStrike(home, strikeLine, contact) : .31f;
            if (Performer) { Performer.MeasureContact(Vector3.Distance(home, target.home), target); Performer.Signal(); }
            if (Performer && Radiance)
            {
                edge = Radiance.Edge(Performer.BladeSocket, Unit.Card.name == "Valen the Bezerker");
                cast = kind == null ? null : Radiance.Begin(kind, Performer.FocusPoint, contact, null, Unit.Card.name);
            }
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

        internal void Die() { Dying = true; Mark("Farewell", transform.position, transform.forward); }

        internal void Mark(string kind, Vector3 point, Vector3 direction)
        {
            if (Radiance) Radiance.Mark(kind, point, direction, null, Unit.Card.name);
        }

        /// <summary>
        /// Draws the cast's wind-up at phase t: casters gather, ranged units draw back then
        /// drive, and close delivery sweeps from the point of contact.
        /// </summary>
        void Deliver(float t)
        {
            Vector3 focus = Performer.FocusPoint;
            if (Unit.HasTrait("Mage")) cast.Gather(focus, Performer.Palm(11), t);
            else if (Unit.Range > 1) { if (t < .5f) cast.DrawBack(focus, t * 2f); else cast.Drive(focus, t * 2f - 1f); }
            else cast.Sweep(Performer.MomentOfContact(strikeLine), t);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            Arrival = Mathf.Min(1f, Arrival + dt / ArriveTime);
            StormFall += dt;
            if (walk >= 0f)
            {
                walk += dt / WalkTime; step = Mathf.Repeat(walk, 1f);
                if (walk >= 1f) { walk = -1f; step = 0f; if (Performer) Mark("Sole", Performer.Sole(true), transform.forward); }
            }
            Swing = 0f; AttackOffset = Vector3.zero;
            if (strike >= 0f)
            {
                float before = strike;
                strike += dt / StrikeTime;
                // A wind-up pulls back, then the lunge carries the piece a quarter tile forward.
                Swing = strike < landAt ? -Mathf.Sin(Mathf.PI * strike / Mathf.Max(landAt, .01f)) * .5f : Mathf.Sin(Mathf.PI * Mathf.Clamp01((strike - landAt) / (1f - landAt)));
                AttackOffset = strikeLine * (.25f * Mathf.Max(0f, Swing));
                if (edge != null && !edge.Trace(Performer.BladeSocket, true)) edge = null;
                if (cast != null) { if (strike < landAt) Deliver(strike / landAt); else { cast.Send(); cast = null; } }
                if (before < landAt && strike >= landAt) { if (foe) foe.Hit(strikeLine); if (Performer) Mark("Stamp", Performer.Sole(true), strikeLine); }
                if (strike >= 1f)
                {
                    strike = -1f; Swing = 0f; AttackOffset = Vector3.zero;
                    if (Performer) Performer.ReleaseProp();
                    edge?.DropEdge(Performer.BladeSocket); edge = null;
                }
            }
            if (Performer) { Performer.StrikePhase = strike; Performer.Reloading = Unit.Reloading; }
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
