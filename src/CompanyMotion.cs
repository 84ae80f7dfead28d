/*
 * Poses a unit's bones each frame from stride, strike, recoil and fall weights, with one routine
 * per body type: archer, the mace-and-guard Bastion, front-line fighters and winged units.
 * PlanStrike stores a contact point, attack line and traced weapon for three named units, and
 * returns the stride phase at which the blow should land. While StrikePhase is non-negative,
 * MeetGuard then bends bones 9, 10 and 11 so the weapon's contact point reaches that mark.
 * PlanHeading records a turn, ReadHeading turns it into a clock and accent each frame, and Replant
 * swings and lifts each foot during the turn. MakeFocus attaches a shared hand-effect mesh and
 * material to Ember and Frost casters.
 */
using UnityEngine;

namespace Valrerex {
    public sealed partial class CompanyMotion : MonoBehaviour {
        private static int countOnStage;
        public string unitName;
        public Transform[] bones;
        public Transform[] riderBones;
        public Transform[] wheels;
        public Transform beam, mace, guard, weapon, muzzle, carriedStaff;
        /// <summary>
        /// Local point on the carried staff that WingPose moves onto rightGrip's centre each frame.
        /// </summary>
        public Vector3 staffShaftCenter; private Vector3 staffPalm;
        /// <summary>
        /// PlanStrike writes guardMark, attackAxis and tracedProp, and MeetGuard reads them while
        /// Tracking holds.
        /// </summary>
        private Vector3 guardMark, attackAxis; private Transform tracedProp;
        /// <summary>
        /// reach is a signed distance along the traced prop's local up axis to its contact point.
        /// The Soldier value is negative, so that contact lies along local down.
        /// </summary>
        private float reach; private bool diagonalCut, overhand;
        public FingerGrip[] grips; private FingerGrip leftGrip, rightGrip;
        private Transform rigidGripProp; private Vector3 rigidPropContact;
        /// <summary>
        /// steering is a signed yaw in degrees between -180 and 180. headingClock runs from 0 to 1
        /// over a turn, and turnAccent is the current turn emphasis.
        /// </summary>
        private float steering, headingClock, turnAccent;
        /// <summary>
        /// course is the target world rotation. routeSpace is that target expressed relative to the
        /// unit's current rotation.
        /// </summary>
        private Quaternion routeSpace, course;
        /// <summary>
        /// Stride span over which the turn clock reaches 1 when no strike is running.
        /// </summary>
        internal const float TurnBefore = 0.466f;
        public bool Reloading; public float Aim;
        private Transform stringTop, stringBottom, shaft, arrowHead, feathers;
        private Vector3 restingBeam;
        private static Material focusInk;
        private static readonly Mesh[] focals = new Mesh[2];
        private Miniature focusOwner;
        private MeshRenderer focusFx;
        private MaterialPropertyBlock focusState;
        private float extraReach;
        internal const float FirstPlant = 0.281f;
        internal const float SecondPlant = 0.799f;
        private const float CommanderScale = 1.84f;
        public bool Charging;
        private float wheelAngle, lastStep;
        private Vector3 pelvis;
        private Transform sword, shield;
        private LineRenderer spark;
        private Material sparkMaterial;
        private Transform vent;
        private Renderer ventRenderer;
        private MaterialPropertyBlock vapor;
        private float nextIdleCue;
        private BattleEffects siegeAudio;
        private Vector3 ventRest;
        private Vector3 housingRest;
        private SkinnedMeshRenderer glowSkin;
        private MaterialPropertyBlock coreGlow;
        internal float StrikePhase;
        private float signalAt;
        private bool basicMount;
        private Transform[,] traces;
        private Transform pennon, fly;
        private Vector3 standingPosition;
        private Vector3 standingScale;
        private Bounds originalRiderBox;
        private Bounds originalMountBox;
        private const bool OriginalPose = false;
        private Frame body = new Frame(), captain = new Frame(); private Craft role;
        private bool previousEdition; private Material previousRod, currentRod;
        private Renderer focusStone;
        private Vector4 faceState = new Vector4(1, 0, 0, 0), energyState = new Vector4(0.72f, 0.36f, 0.0305f, 0.008f);
        private MaterialPropertyBlock jewelProps;
        private bool mountReady;
        private float chargeBrace;

        private void ArcherBody(float t, float step, float action, float recoil, float down) {
            // g and draw are zero while StrikePhase is negative. Otherwise each is a rising Ramp
            // times one minus a later Ramp, so each forms a window across the strike phase.
            float strike = StrikePhase; float g = strike < 0 ? 0 : Ramp(.34f, .42f, strike) * (1 - Ramp(.42f, .74f, strike));
            float draw = strike < 0 ? 0 : Ramp(.43f, .61f, strike) * (1 - Ramp(.61f, 1, strike));
            // plant is the sine of the smoothed stride angle, completing one full cycle between -1
            // and 1 per stride.
            float a = 2 * Mathf.PI * Mathf.SmoothStep(0, 1, step); float plant = Mathf.Sin(a);
            float weightShift = Mathf.Sin(t * 2.35f) * (1 - action);
            // plant squared raises the pelvis at both extremes of the stride. down drops it by up
            // to .24 units.
            bones[0].localPosition = pelvis + new Vector3(0.014f * plant - .012f * action, -0.028f + .004f * weightShift + .012f * plant * plant - .013f * action - .24f * down, .008f * action - .012f * g - .016f * recoil);
            Rotate(0, 3 + 2 * plant + 17 * down, -10 + 6 * plant - 4 * action, 1.5f * plant + 10 * down);
            Rotate(1, 2 + weightShift - 3 * g + 3 * draw - 6 * recoil + 12 * down, 19 - 10 * plant + 11 * action - 6 * g, 2 * plant + 5 * recoil);
            Rotate(2, -4 - weightShift + 2 * g + 4 * recoil, -10 + 4 * plant - 7 * action + 5 * g + 3 * Mathf.Sin(t * .8f) * (1 - action), -2 * action);
            // For i = 0 this covers arm bones 3 to 5 and leg bones 6 to 8; i = 1 covers bones 9 to
            // 11 and 12 to 14. The arm bones are reset to zero rotation every frame.
            for (int i = 0; i < 2; i++) {
                int upper = 3 + 6 * i, lower = upper + 3;
                Rotate(upper, 0, 0, 0); Rotate(upper + 1, 0, 0, 0); Rotate(upper + 2, 0, 0, 0);
                // l lifts only the foot whose side plant opposes; for o = 1 it is positive only
                // when plant is negative. At a = 0, pin = o·.063; at a = π, pin = o·(.063 − .22) =
                // o·(−.157).
                float o = i == 0 ? 1 : -1, l = Mathf.Max(0, -o * plant), pin = o * (.063f - .11f * (1 - Mathf.Cos(a)));
                Rotate(lower, -13 - 28 * down, -3 * o, 2 * o); Rotate(lower + 1, 24 + 52 * down, 0, 0); Rotate(lower + 2, -11 - 24 * down, 0, 0);
                // The foot target is built in the unit's local space and converted to world space
                // before SolveBoot.
                SolveBoot(lower, o, transform.TransformPoint(new Vector3(-o * .128f, .08112f + .07f * l, pin)), l, down);
            }
            Rotate(15, 2 * weightShift - 4 * plant - 3 * g, 3 * plant - 4 * action, 0);
            Rotate(16, 3 * Mathf.Sin(t * 2.35f - .6f) - 9 * plant * plant - 6 * draw - 4 * recoil, 5 * Mathf.Sin(a - .45f) * Mathf.Abs(plant) + 4 * draw, 3 * plant);
        }

        private void BastionPose(float t, float step, float swing, float recoil, float arrival, float fall) {
            float strike = StrikePhase, sink = fall * fall;
            // With StrikePhase negative, the weights come from swing instead. For example, swing
            // −.25 gives windup .5 and cut 0, and swing .4 gives windup 0 and cut .4.
            float windup = strike < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0f, .34f, strike) * (1 - Ramp(.35f, .55f, strike));
            float cut = strike < 0 ? Mathf.Max(0, swing) : Ramp(.34f, .55f, strike) * (1 - Ramp(.6f, 1f, strike));
            float recovery = strike < 0 ? 0 : Ramp(.54f, .66f, strike) * (1 - Ramp(.66f, .96f, strike));
            float f = strike < 0 ? windup : Ramp(0f, .32f, strike) * (1 - Ramp(.39f, .55f, strike));
            float sway = Mathf.Sin(t * 1.85f);
            float a = 2 * Mathf.PI * Mathf.SmoothStep(0, 1, step); float plant = Mathf.Sin(a);
            float braceLift = recoil * (1 - .7f * cut);
            float tuck = Mathf.Clamp01(swing);
            bones[0].localPosition = pelvis + new Vector3(.016f * plant + .017f * windup - .016f * cut, -0.039f + .003f * sway + .007f * plant * plant - .012f * windup - .034f * cut - .24f * sink - .07f * (1 - arrival), -.014f * windup + .012f * cut - .018f * braceLift);
            Rotate(0, 3 + 5 * cut + 20 * sink, 5 + 6 * plant + 9 * windup - 12 * cut, 15 * sink);
            Rotate(1, 2 + sway - 7 * windup + 11 * cut + 4 * recovery - 7 * braceLift, 7 - 9 * plant + 18 * windup - 23 * cut - 6 * recovery, 4 * braceLift);
            Rotate(2, -4 - sway + 4 * windup - 9 * cut, -10 - 24 * windup + 25 * cut + 4 * recovery, 0);
            Rotate(15, -2 - 5 * braceLift, 4 + 4 * cut, 1);
            Rotate(16, -6 * windup, -3 - 8 * windup + 8 * cut, 9 * windup);
            Rotate(3, -19 - 4 * plant - 13 * braceLift + 14 * cut, -8, 17); Rotate(4, -49 + 2 * sway - 9 * braceLift + 5 * cut, 0, 0);
            // Bone 5's world rotation is the wanted guard orientation times the inverse of
            // guard.localRotation.
            bones[5].rotation = transform.rotation * Quaternion.Euler(-6 - 10 * braceLift, 14 + 14 * braceLift - 10 * cut, -5) * Quaternion.Inverse(guard.localRotation);
            // Pure translation: shifts the guard so its local point (0, .024, −.039) lands on the
            // left grip's centre.
            if (leftGrip) guard.position += leftGrip.GripCenter - guard.TransformPoint(new Vector3(0, .024f, -.039f));
            Rotate(9, -15 + 4 * plant - 59 * windup - 48 * cut + 16 * recovery, -9 + 11 * windup - 15 * cut, -9 - 14 * windup);
            Rotate(10, -60 + 2 * sway - 18 * windup + 39 * cut - 4 * recovery, 0, 0);
            Quaternion head = Quaternion.Euler(6 + 2 * sway - 51 * f + 76 * cut + 24 * recovery, -9 + 15 * windup - 12 * cut - 9 * recovery, -28 + 12 * windup + 26 * cut);
            // Bone 11 follows the same pattern as bone 5, so the mace takes the head orientation.
            bones[11].rotation = transform.rotation * head * Quaternion.Inverse(mace.localRotation);
            for (int i = 0; i < 2; i++) {
                int upper = 6 + 6 * i; float o = i == 0 ? 1 : -1; float l = Mathf.Max(0, -o * plant);
                // A forward swing adds a hop to the o > 0 foot. The sine term peaks at tuck .5 and
                // is damped by the later Ramp.
                if (o > 0) l += .46f * Mathf.Sin(Mathf.PI * tuck) * (1 - Ramp(.42f, .76f, tuck));
                // The backswing pushes both feet forward. A forward swing pulls the o < 0 foot
                // back by .125 and the other foot by only .024.
                float pin = o * (.052f - .095f * (1 - Mathf.Cos(a))) + .056f * windup - (o < 0 ? .125f : .024f) * tuck;
                Rotate(upper, -12 - 24 * sink, -4 * o, 2 * o); Rotate(upper + 1, 21 + 51 * sink, 0, 0); Rotate(upper + 2, -9 - 25 * sink, 0, 0);
                SolveBoot(upper, o, transform.TransformPoint(new Vector3(-o * .139f, .0884f + .056f * l, pin)), l, sink);
            }
        }

        /// <summary>Returns the stride phase at which the travelling and guard whacks should land.</summary>
        internal float PlanStrike(Vector3 origin, Vector3 line, Vector3 contact) {
            // Cleared first so that Tracking is false for any unit that returns early.
            tracedProp = null;
            // .31 is the fallback landing phase for every other unit and for a missing prop.
            if (unitName != "Soldier" && unitName != "Valen the Bezerker" && unitName != "Bastion") return .31f;
            overhand = unitName == "Valen the Bezerker"; diagonalCut = unitName == "Soldier";
            tracedProp = diagonalCut || overhand ? sword : mace;
            if (!tracedProp) return .31f;
            attackAxis = line;
            // Each of the three units has its own reach, and the Soldier's reach is the only
            // negative one.
            reach = diagonalCut ? -.481f : overhand ? .514f : .331f;
            Vector3 right = Vector3.Cross(Vector3.up, line);
            // ahead is the contact's distance along line. height is clamped to between .185 and
            // .97 above origin, and across to between −.24 and .25 sideways.
            float ahead = Vector3.Dot(contact - origin, line); float height = Mathf.Clamp(contact.y - origin.y, .185f, .97f);
            float across = Mathf.Clamp(Vector3.Dot(contact - origin, right), -.24f, .25f);
            // guardMark is the clamped contact point, raised by a small per-unit margin.
            guardMark = origin + line * ahead + right * across + Vector3.up * (height + (overhand ? .034f : .018f));
            // The landing phase is ahead minus a per-unit offset, clamped to .038–.53. For
            // example, a Soldier with ahead 1.0 gets 1.0 − .72 = .28.
            return Mathf.Clamp(ahead - (overhand ? .647f : diagonalCut ? .72f : .66f), .038f, .53f);
        }

        /// <summary>
        /// Requires both a traced prop and a non-negative StrikePhase, so ProjectContact is only
        /// reached through MeetGuard when tracedProp is set.
        /// </summary>
        internal bool Tracking { get { return tracedProp && StrikePhase >= 0f; } }
        internal Vector3 ProjectContact() { return tracedProp.TransformPoint(Vector3.up * reach); }
        internal void ReleaseProp() { tracedProp = null; }

        private void MeetGuard() {
            if (!Tracking) return;
            float phase = StrikePhase;
            // grip rises over about .29–.544 of the phase (.33 for non-overhand units) and falls
            // from .585. Near-zero values skip the solve entirely.
            float grip = Ramp(overhand ? .29f : .33f, .544f, phase) * (1 - Ramp(.585f, overhand ? .859f : .81f, phase));
            if (grip < .001f) return;
            Transform shoulder = bones[9], elbow = bones[10], wrist = bones[11];
            Vector3 right = Vector3.Cross(Vector3.up, attackAxis);
            // drop and across scale the mark's offset from the shoulder by about 1.5 and clamp it.
            // This tilts the wanted weapon direction down and sideways.
            float drop = Mathf.Clamp((guardMark.y - shoulder.position.y) * 1.51f, -1.12f, .53f);
            float across = Mathf.Clamp(Vector3.Dot(shoulder.position - guardMark, right) * 1.53f, -.21f, .57f);
            Vector3 desired = (attackAxis + Vector3.up * drop - right * (across + (diagonalCut ? .28f : .099f))).normalized;
            Vector3 held = ProjectContact() - wrist.position;
            // seat rotates the current wrist-to-contact vector onto desired. wristTarget is where
            // the wrist must sit so that the rotated contact lands on guardMark.
            Quaternion seat = Quaternion.FromToRotation(held, desired);
            Vector3 wristTarget = guardMark - seat * held;
            // Both the wrist position and the weapon rotation are blended by grip, so the arm
            // eases into and out of the hit.
            Vector3 wristHold = Vector3.Lerp(wrist.position, wristTarget, grip);
            Quaternion weaponSeat = Quaternion.Slerp(Quaternion.identity, seat, grip) * wrist.rotation;
            Vector3 aim = wristHold - shoulder.position, elbowAim = aim.normalized;
            float upper = Vector3.Distance(elbow.position, shoulder.position), lower = Vector3.Distance(wrist.position, elbow.position);
            // Stops on near-zero bone lengths or a degenerate aim, which would make the triangle
            // solve below meaningless.
            if (upper < .008f || lower < .008f || elbowAim.sqrMagnitude < .5f) return;
            // Clamping reach between |upper − lower| and upper + lower keeps the two-bone triangle
            // solvable and the square root below non-negative.
            float reach = Mathf.Clamp(Vector3.Distance(shoulder.position, wristHold), Mathf.Abs(upper - lower) + .005f, upper + lower - .004f);
            // The bend direction is a fixed preference perpendicular to the aim. It is blended by
            // grip from the elbow's current bend, so the elbow does not flip at the window's
            // start.
            aim = Vector3.ProjectOnPlane(right * .81f - Vector3.up * .81f - attackAxis * .55f, elbowAim);
            Vector3 corner = aim.normalized;
            if (corner.sqrMagnitude < .5f) return;
            aim = Vector3.ProjectOnPlane(elbow.position - shoulder.position, elbowAim);
            aim = Vector3.Slerp(aim.normalized, corner, grip); corner = aim.normalized;
            // Law of cosines gives the elbow's distance along the aim. For upper = lower = .3 and
            // reach .4: ahead = (.09 + .16 − .09)/.8 = .2, and the side offset is √(.09 − .04) ≈
            // .224.
            float ahead = (upper * upper + reach * reach - lower * lower) / (2 * reach);
            Vector3 target = shoulder.position + elbowAim * ahead + corner * Mathf.Sqrt(Mathf.Max(0, upper * upper - ahead * ahead));
            Vector3 hold = shoulder.position + elbowAim * reach;
            // The shoulder turns first, so the elbow step reads the elbow's updated position. The
            // wrist takes the blended seat rotation last.
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulder.position, target - shoulder.position) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position, hold - elbow.position) * elbow.rotation;
            wrist.rotation = weaponSeat;
        }

        /// <summary>
        /// Turn load: 36° gives .5, and 72° or more gives 1.
        /// </summary>
        private float CornerLoad { get { return Mathf.Clamp01(Mathf.Abs(steering) / 72f); } }

        internal void PlanHeading(Quaternion before, Quaternion after) {
            // The angle is measured to the halfway Slerp and doubled, so it stays within −180 to
            // 180 on the shortest path.
            steering = 2 * Vector3.SignedAngle(before * Vector3.forward, Quaternion.Slerp(before, after, .5f) * Vector3.forward, Vector3.up);
            // Turns under 1° count as no turn and reset all heading state.
            if (Mathf.Abs(steering) < 1) { ClearHeading(); return; }
            // Applies the before-to-after change to the current rotation.
            course = after * Quaternion.Inverse(before) * transform.rotation;
        }
        internal void ClearHeading() { steering = turnAccent = headingClock = 0; }

        private void ReadHeading(float stride, float phase) {
            turnAccent = 0; if (steering == 0) return;
            // During a strike the clock runs over phase 0–.34; otherwise it runs over stride
            // 0–TurnBefore. For example, stride .233 gives .5.
            headingClock = Mathf.Clamp01(phase >= 0 ? phase / .34f : stride / TurnBefore);
            routeSpace = Quaternion.Inverse(transform.rotation) * course;
            // .011111 is about 1/90, so a 90° turn or more gives a full ±1 accent.
            float overallTurn = Mathf.Clamp(steering * .011111f, -1f, 1f);
            turnAccent = overallTurn * Bell(0f, .315f, 1f, headingClock);
        }

        /// <summary>
        /// Returns the foot's rotation for this stage of the turn, moves pin and may raise lift.
        /// Without an active turn it returns identity and leaves pin and lift unchanged.
        /// </summary>
        private Quaternion Replant(ref Vector3 pin, Vector3 rest, int foot, bool mount, ref float lift) {
            if (steering == 0 || headingClock >= 1) return Quaternion.identity;
            bool rightTurn = steering > 0;
            // Turns over 116° are split into two steps. For example, clock .7 gives position 1.4,
            // so made = 1 and local = .4.
            bool corner = Mathf.Abs(steering) > 116;
            float load = CornerLoad;
            int steps = corner ? 2 : 1;
            float position = headingClock * steps;
            float made = Mathf.Floor(position), local = position - made;
            bool right = foot % 2 == 1;
            // Since == binds tighter than ^, the inside foot is the one on the turn side; for a
            // mount it is flipped on feet 2 and up.
            bool inside = rightTurn == right ^ (mount && foot >= 2);
            // On foot and outside a strike, the right foot always counts as inside.
            if (!mount && StrikePhase < 0f) inside = right;
            // Within each step, the inside foot moves over .0–.546 and the outside foot over
            // .454–1, so the two overlap.
            float movementStart = inside ? 0f : .454f, movementEnd = inside ? .546f : 1f;
            if (!mount && StrikePhase < 0f && !inside && !corner) movementStart = .542f;
            if (mount) {
                // On a mount, feet 2 and up start .039 later, while feet 0 and 1 finish .039
                // earlier.
                float innerLead = foot >= 2 ? .039f : 0f;
                movementStart += innerLead;
                movementEnd -= .039f - innerLead;
            }
            float travel = Mathf.InverseLerp(movementStart, movementEnd, local);
            // For example, with made = 1, smoothed travel .5 and two steps, total = (1 + .5)/2 =
            // .75.
            float total = (made + Mathf.SmoothStep(0, 1, travel)) / steps;
            // At total = 1 this is routeSpace. Earlier stages are rotated back by the remaining
            // share of steering.
            Quaternion rotation = routeSpace * Quaternion.AngleAxis(steering * (total - 1), Vector3.up);
            // The lift profile is sin², peaking mid-travel and scaled by CornerLoad.
            float lifted = Mathf.Sin(travel * Mathf.PI); lifted *= lifted * load;
            float clearance = mount ? StrikePhase < 0f ? .018f : .027f : .034f;
            if (StrikePhase < 0f && !mount && !inside) clearance = .009f;
            // The rest point follows the stage rotation, while the pose's offset from rest is
            // carried in route space.
            pin = rotation * rest + routeSpace * (pin - rest);
            Vector3 side = rotation * Vector3.right * (right ? 1 : -1);
            // The sideways and upward step shrinks when lift is already high, so it does not stack
            // on the stride's own lift.
            pin += (side * .014f + Vector3.up * clearance) * (lifted * (1 - .72f * Mathf.Clamp01(lift)));
            // lift is raised to at least .71 of the turn lift, for the caller's later use.
            lift = Mathf.Max(lift, .71f * lifted);
            return rotation;
        }

        private static bool Winged(string n) { return n == "Healer" || n == "Seraphine, Guardian Angel"; }
        private static bool FrontLine(string n) { return n == "Kaelen the Conqueror" || n == "Primal Warrior" || n == "Villager" || n == "Valen the Bezerker" || n == "Shieldbearer"; }
        private void FrontPose(float t, float step, float swing, float recoil, float arrival, float fall) {
            bool kaelen = unitName == "Kaelen the Conqueror", primal = unitName == "Primal Warrior";
            bool valen = unitName == "Valen the Bezerker", shieldbearer = unitName == "Shieldbearer";
            float strike = StrikePhase, sink = fall * fall;
            float windup = strike < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0f, .32f, strike) * (1 - Ramp(.34f, .54f, strike));
            float cut = strike < 0 ? Mathf.Clamp01(swing) : Ramp(.32f, .55f, strike) * (1 - Ramp(.59f, .97f, strike));
            float recovery = strike < 0 ? 0 : Ramp(.54f, .68f, strike) * (1 - Ramp(.68f, 1f, strike));
            // receipt is a half sine over .68 s after signalAt: it peaks at .34 s and is 0 before
            // signalAt and after .68 s.
            float receipt = Mathf.Sin(Mathf.PI * Mathf.Clamp01((Time.time - signalAt) / .68f));
            float a = 2 * Mathf.PI * Mathf.SmoothStep(0, 1, step); float plant = Mathf.Sin(a);
            float sway = Mathf.Sin(t * (primal ? 1.65f : kaelen ? 1.9f : 2.24f)), breathe = Mathf.Sin(t * 1.16f);
            // The bank grows with windup and reverses with cut. For example, Valen at full windup
            // gives 34; Shieldbearer is mirrored.
            float cornerBank = (shieldbearer ? -1 : 1) * (valen ? 34 : primal ? 12 : 24) * (windup - cut);
            float braceLift = recoil * (1 - .65f * cut);
            bones[0].localPosition = pelvis + new Vector3(.016f * plant + .006f * breathe + .018f * (windup - cut), (primal ? -0.062f : -0.042f) + .005f * sway + .011f * plant * plant - .016f * windup - .018f * cut - .021f * braceLift - .23f * sink - .06f * (1 - arrival), -.022f * windup + .016f * cut - .022f * braceLift);
            Rotate(0, 3 * cut + 21 * sink, 4 * plant + .27f * cornerBank, 14 * sink);
            Rotate(1, (primal ? -6 : kaelen ? 0 : 4) + sway - 9 * windup + (primal ? 21 : 10) * cut - 14 * braceLift + 11 * sink, (kaelen ? 10 : shieldbearer ? -8 : 0) - 10 * plant + cornerBank, 4 * windup - 5 * recovery + 7 * braceLift);
            Rotate(2, (primal ? -7 : -3) - sway + 5 * windup - 6 * cut + 7 * braceLift - 10 * receipt, (kaelen ? -10 : shieldbearer ? 8 : 0) + 6 * plant - .94f * cornerBank, -4 * windup + 3 * recovery);
            // Bones 15 and 16 are posed only when the rig has at least 17 bones.
            if (bones.Length >= 17) { Rotate(15, 2 * sway + 4 * plant - 4 * braceLift, 3 * cut, 0); Rotate(16, 3 * Mathf.Sin(t * 2 - .5f) - 6 * cut, -4 * windup, 0); }
            if (primal) {
                for (int s = 0; s < 2; s++) {
                    // sign is −1 for the bone-3 arm and +1 for the bone-9 arm.
                    float sign = s * 2 - 1;
                    Vector3 grasp = new Vector3(sign * .11f, -0.44f + .018f * sway, .19f + sign * .1f * plant);
                    grasp = Vector3.Lerp(grasp, new Vector3(sign * .13f, .24f, .31f), windup);
                    grasp = Vector3.Lerp(grasp, new Vector3(-sign * .11f, -.13f, .54f), cut);
                    PoseArm(3 + s * 6, sign, grasp + Vector3.down * (.11f * recovery), 1.15f, 14, sink);
                }
            }
            else if (kaelen) {
                PoseArm(3, -1, new Vector3(.03f, -.08f + .04f * cut + .01f * sway, .21f - .06f * cut - .03f * plant), .58f, 15, sink);
                Vector3 shield = new Vector3(-.02f, -.026f + .007f * sway, .16f + .021f * plant) + new Vector3(.05f, -0.055f, -0.066f) * windup;
                shield = Vector3.Lerp(shield, new Vector3(-.079f, .018f, .28f), cut);
                shield = Vector3.Lerp(shield, new Vector3(.065f, .25f, .09f), receipt);
                PoseArm(9, 1, shield + Vector3.down * (.04f * recovery), .72f, 17, sink);
            } else if (shieldbearer) {
                Rotate(3, -14 - 8 * braceLift + 6 * windup - 27 * cut, -8, 15); Rotate(4, -55 - 6 * braceLift + 16 * cut + sway, 0, 0); Rotate(5, 5 + 4 * recovery, 4 - 8 * cut, -4);
                PoseArm(9, 1, new Vector3(.036f, -.135f + .014f * sway, .163f + .03f * plant - .06f * cut), .47f, 12, sink);
            } else {
                PoseArm(3, -1, new Vector3(-.024f - .048f * windup, -.115f + .015f * sway + .065f * windup, .16f - .036f * plant - .053f * cut), .62f, 12, sink);
                Rotate(9, -18 + 8 * plant - (valen ? 72f : 49f) * windup - 48 * cut - 85 * receipt, -7 + 13 * windup - 14 * cut, -11 - 10 * windup);
                Rotate(10, -53 - 14 * windup + 33 * cut + sway + 18 * receipt, 0, 0); Rotate(11, 4 + 37 * cut + 14 * recovery + 42 * sink, -4, -4);
            }
            // footHeight sets the foot height and track sets the sideways foot spacing per unit.
            float footHeight = primal ? .086f : valen ? .083f : shieldbearer ? .085f : kaelen ? .0755f : .079f, track = primal ? .2f : valen ? .165f : .134f;
            for (int i = 0; i < 2; i++) {
                int upper = 6 + 6 * i; float o = i == 0 ? 1 : -1; float l = Mathf.Max(0, -o * plant);
                float pin = o * (.065f - .098f * (1 - Mathf.Cos(a))) + .046f * windup - (o < 0 ? .12f : .024f) * cut;
                Rotate(upper, -24 * sink, 0, 0); Rotate(upper + 1, 52 * sink, 0, 0); Rotate(upper + 2, -22 * sink, 0, 0);
                SolveBoot(upper, o, transform.TransformPoint(new Vector3(-o * track, footHeight + .062f * l, pin)), l, sink);
            }
        }

        private void WingPose(float t, float step, float swing, float recoil, float arrival, float fall) {
            bool healer = unitName == "Healer";
            float strike = StrikePhase, sink = fall * fall;
            // rise is 0 at both ends of the stride and 1 at its middle.
            float rise = Mathf.Pow(Mathf.Sin(Mathf.PI * step), 2);
            float windup = strike < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, .17f, strike) * (1 - Ramp(.18f, .33f, strike));
            float cut = strike < 0 ? Mathf.Clamp01(swing) : Ramp(.17f, .34f, strike) * (1 - Ramp(.46f, .97f, strike));
            // The healer's flow runs about four times faster. coast scales both arm targets.
            float flow = t * (healer ? 13 : 3.3f); float sway = Mathf.Sin(t * 2.25f), settle = Mathf.Sin(flow - .65f); float coast = healer ? .77f : 1.08f;
            bones[0].localPosition = pelvis + new Vector3(.009f * sway, .105f + .018f * sway + .012f * settle + .03f * rise + .033f * windup - .015f * recoil - .055f * (1 - arrival) - .09f * sink, 0);
            Rotate(0, 12 * rise + 5 * cut + 18 * sink, 4 * sway, 2 * settle);
            Rotate(1, 2 * sway - 8 * windup + 6 * cut - 13 * recoil, -10 + 22 * cut - 9 * windup, 5 * recoil);
            Rotate(2, -4 - 8 * rise - 3 * cut + 5 * recoil, 9 - 21 * cut + 7 * windup, -2 * settle);
            PoseArm(3, -1, coast * Vector3.Lerp(new Vector3(-.065f, -.126f + .01f * sway + .11f * windup, .104f), new Vector3(.01f, healer ? .015f : .075f, .225f), cut), .7f, 22, sink);
            PoseArm(9, 1, coast * new Vector3(.097f, -.104f + .013f * settle + .041f * windup, .11f - .03f * rise), .56f, 10, sink);
            for (int i = 0; i < 2; i++) {
                int s = 6 + i * 6; float sign = i * 2 - 1;
                Rotate(s, -12 + sign * 10 + 16 * rise + 4 * sway - 15 * sink, 0, sign * 5);
                Rotate(s + 1, 22 - sign * 9 + 18 * rise + 4 * settle + 19 * sink, 0, 0);
                Rotate(s + 2, 12 - 6 * rise + 3 * sway, 0, 0);
                float sweep = (healer ? 23 : 16) * Mathf.Sin(flow) + 13 * rise + 18 * windup - 9 * cut + 21 * recoil + 25 * sink;
                // Healers drive bones 15 and 16 here; other winged units drive riderBones 1 and 2.
                if (healer) Rotate(15 + i, 0, sign * sweep, 0); else riderBones[i + 1].localRotation = Quaternion.Euler(0, sign * sweep, 0);
            }
            if (carriedStaff && rightGrip) {
                carriedStaff.rotation = transform.rotation * Quaternion.Euler(5 + 12 * rise - 7 * windup + 8 * cut, 0, -6 + sway);
                // Translation after rotation places the staff's shaft point on the right grip.
                carriedStaff.position += rightGrip.GripCenter - carriedStaff.TransformPoint(staffShaftCenter);
            }
        }

        internal static bool IsSpellSurface(Material material) { return focusInk && focusInk == material; }

        // Only ember casters, and frost casters holding a staff, get a hand focus.
        private void MakeFocus() {
            if (role != Craft.Ember && (role != Craft.Frost || !carriedStaff)) return;
            // Without a Miniature above this object, no focus is made.
            focusOwner = GetComponentInParent<Miniature>();
            if (!focusOwner) return;
            // One material is shared by all instances. If the shader is missing or unsupported,
            // focusInk stays null and the next call tries again.
            if (!focusInk) {
                Shader burst = Resources.Load<Shader>("Performances/Handlight");
                if (!burst || !burst.isSupported) return;
                focusInk = new Material(burst){name = "Cinders and ice needles"};
            }
            // Index 0 holds the ember mesh and 1 the frost mesh, each built once and shared.
            int flame = role == Craft.Ember ? 0 : 1; if (!focals[flame]) focals[flame] = BuildFocus(flame == 1);
            // The effect node is parented to the owner and put on the owner's layer.
            GameObject ray = Forge.Node(flame == 1 ? "Sixfold frost" : "Palms of fire", focusOwner.transform).gameObject; ray.layer = focusOwner.gameObject.layer;
            ray.AddComponent<MeshFilter>().sharedMesh = focals[flame]; focusFx = ray.AddComponent<MeshRenderer>(); focusFx.sharedMaterial = focusInk;
            // The effect ignores shadows, probes and motion vectors.
            focusFx.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; focusFx.receiveShadows = false;
            focusFx.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; focusFx.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            focusFx.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // A per-instance property block, so effect state can differ per unit on the shared
            // material.
            focusState = new MaterialPropertyBlock();
        }
    }
}
