/*
 * Poses each body every call by writing bone transforms directly. The on-foot poses are
 * SoldierPose, PitPose and ScoutBody. They derive strike envelopes from StrikePhase and offset the
 * pelvis from its stored rest position. They then set joint angles through Rotate and hand each
 * leg to SolveBoot, which plants the foot with a two-bone solve. The mounted path is set up once
 * by BindSaddle, which records the rider's standing transform and bounds, finds the cord, pennon
 * and fly joints, stores the arm binds and seats the rider. Ride then poses the torso, arms,
 * hands, cloth and pennon, and ends with FollowHand, which lays the cord joints out from the hands
 * it has just posed.
 */
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// Poses each company's bodies: soldiers and scouts on foot, and the commander riding the mount.
    /// </summary>
    public sealed partial class CompanyMotion : MonoBehaviour
    {
        // The foot is planted from the hip and turned on the ball with the toes.
        void PlantBoot(int b, float side, float stride, float swing, float wind, float down)
        {
            float a = Mathf.PI * 2f * stride;
            // Side -1 lifts in the first half of the cycle and side +1 in the second. At stride
            // 0.25, sin is 1, so side -1 gets lift 1 and side +1 gets 0.
            float lift = Mathf.Max(0f, -side * Mathf.Sin(a));            // the foot leaves the ground as the stride drives it toward the rear
            // At stride 0 the foot sits side*0.061 ahead. At stride 0.5, 1 - cos is 2, so it sits
            // side*(0.061 - 0.21) = -0.149*side, which carries each foot from front to back over
            // the cycle.
            float forward = side * (0.061f - 0.105f * (1f - Mathf.Cos(a)));   // a walking stride, not a standing straddle
            float raise = Mathf.Clamp01(swing);
            // Raising the strike pulls the side -1 foot back 0.145 per unit against 0.035 for the
            // other, so the feet spread front to back.
            forward += 0.065f * wind - (side < 0f ? 0.145f : 0.035f) * raise;  // charged forward, sitting back on the strike
            // Only the side +1 foot is raised by the swing. The bump follows sin(pi*raise) and is
            // cut off by Ramp past 0.45, so raise 0.5 adds about 0.56*1*0.94 = 0.53 to lift.
            if (side > 0f)
            {
                lift += 0.56f * Mathf.Sin(Mathf.PI * raise) * (1f - Ramp(0.45f, 0.78f, raise));
            }

            // The target is in the body's local frame, 0.155 to the side and raised 0.062 per unit
            // of lift above its 0.0824 rest height, so lift 1 puts it at 0.1444.
            Vector3 ankle = transform.TransformPoint(new Vector3(-side * 0.155f, 0.0824f + 0.062f * lift, forward));

            SolveBoot(b, side, ankle, lift, down);
        }

        void SolveBoot(int b, float side, Vector3 target, float lift, float down)
        {
            // b, b+1 and b+2 are the leg's hip, knee and foot joints in that order; the callers
            // pass 6 and 12.
            Transform root = bones[b], knee = bones[b + 1], toe = bones[b + 2];

            // the leg keeps its authored lengths; the reach is clamped so the knee never folds back on itself
            Vector3 hipDirection = (target - root.position).normalized;
            // Bone lengths are measured from the current joint positions on every call, so they
            // follow whatever scale the rig has.
            float thigh = Vector3.Distance(root.position, knee.position), shank = Vector3.Distance(knee.position, toe.position);
            // With thigh 0.4 and shank 0.4 the distance stays between 0.0001 and 0.7999. This
            // keeps the division below away from zero and the square root below from going
            // negative.
            float distance = Mathf.Clamp(Vector3.Distance(root.position, target), Mathf.Abs(thigh - shank) + 0.0001f, thigh + shank - 0.0001f);
            // Law of cosines: along is how far down the hip-to-target line the knee projects.
            // Thigh 0.4, shank 0.4 and distance 0.6 give along = 0.36/1.2 = 0.3.
            float along = (thigh * thigh - shank * shank + distance * distance) / (2f * distance);
            // The bend direction is the body's forward, tilted toward the leg's own side (the same
            // sign as its -side*0.155 offset). It is then made perpendicular to the hip-to-target
            // line so the knee swings out of that line.
            Vector3 outside = Vector3.ProjectOnPlane(transform.forward - transform.right * (side * 0.24f), hipDirection).normalized;
            // kneeOffset is an offset from the hip, not a world point. Its length is exactly
            // thigh: in the example above, sqrt(0.3² + 0.07) = 0.4, with a sideways height of
            // 0.265.
            Vector3 kneeOffset = hipDirection * along + outside * Mathf.Sqrt(Mathf.Max(0f, thigh * thigh - along * along));
            // These are the local rotations as the caller left them, normally the angles just set
            // through Rotate for the same indices; the down blend below returns to them.
            Quaternion hipRest = root.localRotation, kneeRest = knee.localRotation, toeRest = toe.localRotation;

            // The hip is turned first because turning it moves the knee and foot; the knee line is
            // then measured from the moved positions. FromToRotation turns each bone onward from
            // its current rotation rather than replacing it.
            root.rotation = Quaternion.FromToRotation(knee.position - root.position, kneeOffset) * root.rotation;
            // The knee aims the foot at the clamped point on the target line, so a target out of
            // reach is met as far along that line as the straight leg allows.
            knee.rotation = Quaternion.FromToRotation(toe.position - knee.position, root.position + hipDirection * distance - knee.position) * knee.rotation;
            // The foot's world rotation is set outright from the body's: pitched 6 degrees per
            // unit of lift and toed 9 degrees by side. Any angles set on it before are discarded.
            toe.rotation = transform.rotation * Quaternion.Euler(6f * lift, -side * 9f, 0f);

            // While falling, the solved pose is blended back toward the caller's pose; down 0
            // leaves the solve untouched.
            if (down > 0f)
            {
                Quaternion hipPose = root.localRotation, kneePose = knee.localRotation, toePose = toe.localRotation;
                // Ramp reaches 1 at down 0.42, and from there the caller's pose takes over fully.
                // SoldierPose passes fall squared, so fall 0.5 gives down 0.25 and s about 0.64.
                float s = Ramp(0f, 0.42f, down);
                root.localRotation = Quaternion.Slerp(hipPose, hipRest, s);
                knee.localRotation = Quaternion.Slerp(kneePose, kneeRest, s);
                toe.localRotation = Quaternion.Slerp(toePose, toeRest, s);
            }
        }

        /// <summary>
        /// Three strike envelopes shape the torso and arms, a stride cycle shapes the hips and
        /// legs, and fall and arrival lower the whole body.
        /// </summary>
        void SoldierPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            float a = StrikePhase;
            // A negative StrikePhase means no timed strike, and the envelopes then come from
            // swing: negative swing loads (swing -0.5 gives full load) and positive swing
            // delivers. Otherwise each envelope is a window on the phase. At phase 0.45, load has
            // fallen to about 0.29 while deliver is at 0.5.
            float load = a < 0f ? Mathf.Clamp01(-2f * swing) : Ramp(0f, 0.34f, a) * (1f - Ramp(0.34f, 0.51f, a));
            float deliver = a < 0f ? Mathf.Max(0f, swing) : Ramp(0.35f, 0.55f, a) * (1f - Ramp(0.62f, 1f, a));
            float absorb = a < 0f ? 0f : Ramp(0.53f, 0.66f, a) * (1f - Ramp(0.66f, 0.98f, a));
            // follow lags the delivery, rising over phase 0.46 to 0.70 and fading out by 1.
            float follow = a < 0f ? deliver : Ramp(0.46f, 0.70f, a) * (1f - Ramp(0.70f, 1f, a));
            float breath = Mathf.Sin(t * 2.2f), look = Mathf.Sin(t * 1.13f);
            float stride = Mathf.SmoothStep(0f, 1f, step);
            // bounce is foot squared, so it peaks twice per stride and never goes negative.
            float foot = Mathf.Sin(Mathf.PI * 2f * stride), bounce = foot * foot;
            // Squaring fall keeps small values of it small: fall 0.5 gives only 0.25 of the
            // collapse.
            float dead = fall * fall;
            // Recoil is damped while delivering, so at full deliver only a quarter of it shows.
            float jolt = recoil * (1f - 0.75f * deliver);
            // late lowers the pelvis by 0.07 per unit until arrival reaches 1.
            float late = 1f - arrival;

            // The offsets are added to the stored rest pelvis each frame rather than to the
            // current position, so nothing accumulates from one frame to the next.
            bones[0].localPosition = pelvis + new Vector3(0.009f * look + 0.022f * foot + 0.024f * load - 0.028f * deliver,
                -0.028f + 0.004f * breath + 0.007f * bounce - 0.024f * load - 0.032f * deliver - 0.010f * absorb - 0.24f * dead - 0.07f * late,
                -0.018f * load + 0.025f * deliver - 0.022f * jolt);

            // Each angle is a rest value plus degree weights on the shared signals. With no
            // stride, strike or fall, bone 0 gets 2, 5 and 0.
            Rotate(0, 2f + 6f * deliver + 20f * dead, 5f + 8f * foot + 10f * load - 14f * deliver, 2f * foot + 15f * dead);
            Rotate(1, 1f + 1.8f * breath + 8f * deliver - 5f * load - 9f * jolt, 7f - 12f * foot + 18f * load - 17f * deliver - 6f * absorb,
                2f * load - 5f * deliver + 6f * jolt);
            Rotate(2, -3f - 1.6f * breath - 7f * deliver + 4f * jolt, -10f + 3f * look - 21f * load + 26f * deliver + 8f * absorb, 2f * deliver);
            Rotate(3, -29f - 5f * foot - 7f * load + 13f * deliver - 9f * jolt, 26f - 7f * deliver, 17f);
            Rotate(4, -43f + 3f * breath + 9f * load - 5f * deliver, 0f, 0f);
            Rotate(9, -23f + 6f * foot + 10f * load - 61f * deliver + 21f * absorb - 7f * jolt, -15f - 12f * load + 21f * deliver + 10f * absorb, -16f - 15f * load);
            Rotate(10, -57f + 2f * breath - 28f * load + 50f * deliver - 12f * absorb, 0f, 0f);

            // s 0 is side +1 on bones 6 to 8 and s 1 is side -1 on bones 12 to 14; the sign
            // mirrors the hip's roll and yaw.
            for (int s = 0; s < 2; s++)
            {
                int o = 6 + 6 * s;
                float side = s == 0 ? 1f : -1f;
                float lean = side * foot;
                // The knee bends up to 26 degrees more only while lean is negative, that is, on
                // the leg where side*foot is below zero.
                float knee = 15f + 26f * Mathf.Max(0f, -lean) + 5f * load + 6f * deliver;
                float hip = -8f - 10f * side - 29f * lean - 5f * load - 5f * deliver * side;
                // These angles are the rotations the solve turns from and the pose the down blend
                // returns to. A dead soldier folds 27, 55 and 22 degrees at hip, knee and ankle.
                Rotate(o, hip - 27f * dead, -5f * side, 3f * side);
                Rotate(o + 1, knee + 55f * dead, 0f, 0f);
                // The ankle cancels the hip and knee angles so the foot starts near level before
                // the solve.
                Rotate(o + 2, -hip - knee + 9f * lean - 22f * dead, 0f, 0f);
                // load goes in as PlantBoot's wind, pushing the planted feet forward while
                // loading.
                PlantBoot(o, side, stride, swing, load, dead);
            }

            Rotate(15, 3f * foot - 5f * load + 8f * deliver, 3f * look - 7f * deliver, 0f);
            Rotate(16, 5f * foot + 3f * Mathf.Sin(t * 2.2f - 0.6f) - 8f * follow, 9f * follow - 3f * look, 5f * absorb);

            // The hands are set in the body's frame so the sword and shield they carry land where the pose puts them.
            Quaternion swordGrip = Quaternion.AngleAxis(-26f * load, Vector3.forward)
                * Quaternion.Euler(-119f - 39f * load + 39f * deliver + 24f * absorb + 3f * foot + 2f * breath,
                    24f + 27f * load - 43f * deliver - 20f * absorb, -8f - 9f * load + 13f * absorb)
                * Quaternion.Euler(0f, 40f, 0f);
            Quaternion shieldGrip = Quaternion.Euler(-8f - 13f * jolt + 4f * deliver + breath, 3f + 11f * deliver + 14f * jolt, -8f + 4f * foot);
            // These are world rotations, so they must follow the posing of the parent bones, which
            // would otherwise carry the hands off. Multiplying by the inverse of the sword's local
            // rotation cancels that rotation, so a sword parented to bone 11 ends at the body's
            // rotation times swordGrip.
            bones[11].rotation = transform.rotation * swordGrip * Quaternion.Inverse(sword.localRotation);
            // Bone 5 holds the shield the same way, through the shield's local rotation.
            bones[5].rotation = transform.rotation * shieldGrip * Quaternion.Inverse(shield.localRotation);
        }

        /// <summary>
        /// Built like SoldierPose with other windows and constants, but the arms go to hand targets
        /// through PoseArm and the legs go straight to SolveBoot.
        /// </summary>
        void PitPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            float a = StrikePhase;
            float dead = fall * fall;
            float load = a < 0f ? Mathf.Clamp01(-2f * swing) : Ramp(0f, 0.32f, a) * (1f - Ramp(0.34f, 0.53f, a));
            // Unlike SoldierPose, deliver is clamped to 1 here when no phase is running.
            float deliver = a < 0f ? Mathf.Clamp01(swing) : Ramp(0.32f, 0.55f, a) * (1f - Ramp(0.58f, 0.96f, a));
            float absorb = a < 0f ? 0f : Ramp(0.52f, 0.68f, a) * (1f - Ramp(0.68f, 1f, a));
            float phase = Mathf.PI * 2f * Mathf.SmoothStep(0f, 1f, step), foot = Mathf.Sin(phase);
            float breath = Mathf.Sin(t * 2.45f), look = Mathf.Sin(t * 1.22f + 0.4f);
            // Here recoil vanishes entirely at full deliver instead of dropping to a quarter.
            float jolt = recoil * (1f - deliver);

            bones[0].localPosition = pelvis + new Vector3(0.012f * look + 0.017f * foot + 0.022f * load - 0.025f * deliver,
                -0.052f + 0.006f * breath + 0.013f * foot * foot - 0.022f * load - 0.020f * jolt - 0.22f * dead - 0.07f * (1f - arrival),
                -0.022f * load + 0.018f * deliver - 0.026f * jolt);

            Rotate(0, 3f + 4f * deliver + 24f * dead, 7f + 6f * foot + 6f * load - 9f * deliver, 18f * dead);
            Rotate(1, 4f + breath - 6f * load + 8f * deliver - 15f * jolt, 12f - 11f * foot + 14f * load - 39f * deliver + 14f * jolt,
                3f * look + 5f * load - 6f * deliver + 8f * jolt);
            Rotate(2, -7f - breath + 8f * jolt, -16f + 5f * foot - 14f * load + 40f * deliver - 8f * jolt,
                -2f * look - 4f * load + 4f * deliver);

            // The shield rides guard first and comes across only for the delivery.
            Vector3 guard = new Vector3(0.017f + 0.012f * look, -0.119f + 0.009f * breath + 0.014f * foot, 0.224f - 0.025f * foot)
                + new Vector3(0.020f, 0.025f, 0.040f) * load + new Vector3(-0.026f, 0.081f, -0.076f) * deliver
                + new Vector3(0.012f, 0.058f, -0.035f) * jolt;
            Vector3 strike = new Vector3(-0.026f + 0.008f * breath, -0.009f + 0.009f * look - 0.013f * foot, 0.157f + 0.019f * foot)
                + new Vector3(0.062f, -0.056f, -0.054f) * load + new Vector3(-0.013f, 0.040f, -0.023f) * jolt;
            // Deliver pulls the striking hand toward one fixed reach point: at deliver 1 it is
            // exactly (-0.070, 0.004, 0.290) before absorb adds its drop.
            strike = Vector3.Lerp(strike, new Vector3(-0.070f, 0.004f, 0.290f), deliver) + new Vector3(0.023f, -0.063f, 0.008f) * absorb;
            // Both arms take dead as their last argument, so they share the fall with the legs.
            PoseArm(3, -1f, guard, 0.46f, 8f, dead);
            PoseArm(9, 1f, strike, 0.54f + 0.32f * load, 14f + 17f * deliver, dead);

            for (int s = 0; s < 2; s++)
            {
                int o = 6 + s * 6;
                float side = s == 0 ? 1f : -1f;
                // Max keeps the foot's lift at zero while -side*foot is negative.
                float lift = Mathf.Max(0f, -side * foot);
                float raise = Mathf.Clamp01(swing);
                // forward swings from side*0.089 at phase 0 to side*(0.089 - 0.22) = -0.131*side
                // at phase pi.
                float forward = side * (0.089f - 0.110f * (1f - Mathf.Cos(phase))) + 0.065f * load - (side < 0f ? 0.115f : 0.030f) * raise;
                if (side > 0f) lift += 0.45f * Mathf.Sin(Mathf.PI * raise) * (1f - Ramp(0.5f, 0.8f, raise));
                // Only the fall angles are set before the solve, so the standing legs come from
                // the solve alone, and a full fall folds them 22, 52 and 22 degrees.
                Rotate(o, -22f * dead, 0f, 0f);
                Rotate(o + 1, 52f * dead, 0f, 0f);
                Rotate(o + 2, -22f * dead, 0f, 0f);
                SolveBoot(o, side, transform.TransformPoint(new Vector3(-side * 0.155f, 0.0795f + 0.065f * lift, forward)), lift, dead);
            }
        }

        // Mounted, the board keeps the mount's extent across and along its back and takes the model's height.
        internal Bounds SaddleBounds(Bounds model)
        {
            // Without a captain, or with previousEdition set, the model bounds pass through
            // unchanged.
            if (captain == null || previousEdition) return model;
            Bounds box = body.OriginalBounds;
            // Example: mount x from -0.5 to 0.5 and z from -1 to 1, with model y from -0.2 to 2,
            // gives a box with those x and z ranges and that y range.
            box.SetMinMax(new Vector3(box.min.x, model.min.y, box.min.z), new Vector3(box.max.x, model.max.y, box.max.z));
            return box;
        }

        void BindSaddle()
        {
            // The standing transform and both skins' bounds are stored before Seat(true)
            // overwrites them, and Seat(false) restores exactly these values.
            Transform model = captain.skin.transform;
            standingPosition = model.localPosition;
            standingScale = model.localScale;
            originalRiderBox = captain.skin.localBounds;
            originalMountBox = body.skin.localBounds;
            // Seven cord joints per side are found as Trace.L0 to Trace.L6 and Trace.R0 to
            // Trace.R6; FollowHand writes every one of them.
            traces = new Transform[2, 7];
            for (int side = 0; side < 2; side++)
            {
                for (int i = 0; i <= 6; i++)
                {
                    traces[side, i] = body.Joint((side == 0 ? "Trace.L" : "Trace.R") + i.ToString());
                }
            }
            pennon = body.Joint("Vexillum");
            fly = body.Joint("Fly");
            // BindArms must run before any RidingArm call, because RidingArm reads ridingBind.
            BindArms();
            Seat(true);
        }

        // Mounted, the rider's skin is scaled up to the commander's size and placed so its root joint sits on the seat.
        void Seat(bool mounted)
        {
            Transform model = captain.skin.transform;
            model.localScale = mounted ? Vector3.one * CommanderScale : standingScale;
            // Example: CommanderScale 1.2 and a root joint at local (0, 0.9, 0) place the skin at
            // seatInSpine minus (0, 1.08, 0).
            model.localPosition = mounted ? seatInSpine - riderBones[0].localPosition * CommanderScale : standingPosition;
            // Mounted, both skins get fixed local boxes; dismounted, they get back the boxes
            // captured in BindSaddle.
            captain.skin.localBounds = mounted
                ? new Bounds(new Vector3(0f, 0.040f, -0.018f), new Vector3(0.64f, 0.82f, 0.88f))
                : originalRiderBox;
            body.skin.localBounds = mounted
                ? new Bounds(new Vector3(0f, 0.11f, 0.45f), new Vector3(1.12f, 1.86f, 2.02f))
                : originalMountBox;
        }

        // Stores, for the upper arm and forearm of each side, the rotation that takes the bone's aim onto the forward axis.
        void BindArms()
        {
            for (int side = 0; side < 2; side++)
            {
                // Arm roots sit at 3 and 9, and the child bones at joint+1 and joint+2 give the
                // aims of the upper arm and forearm.
                int joint = 3 + side * 6;
                for (int bone = 0; bone < 2; bone++)
                {
                    Vector3 direction = riderBones[joint + bone + 1].localPosition.normalized;
                    // Stored at side*2+bone: 0 and 1 for the first arm, 2 and 3 for the second.
                    // The LookRotation takes the negated aim as its up and world forward,
                    // flattened against the aim, as its forward, which fixes the roll about the
                    // aim.
                    ridingBind[side * 2 + bone] = Quaternion.Inverse(Quaternion.LookRotation(
                        Vector3.ProjectOnPlane(Vector3.forward, direction), -direction));
                }
            }
        }

        // Poses a rider's arm from angles about its parent, keeping each bone's bind.
        void RidingArm(int h, float reach, float bend, float flare, float yaw, float turn, float pitch, float deviate)
        {
            // h 0 is arm 3 on side -1 and h 1 is arm 9 on side +1. Flare, turn and deviate flip
            // with side, so the same numbers give mirrored arms.
            int arm = 3 + 6 * h;
            float side = h == 0 ? -1f : 1f;
            // Angles go onto the parent's world rotation in the order yaw, flare, reach, so reach
            // tilts within the frame that yaw and flare have already turned.
            Quaternion pose = riderBones[arm].parent.rotation
                * Quaternion.AngleAxis(yaw, Vector3.up)
                * Quaternion.AngleAxis(flare * side, Vector3.forward)
                * Quaternion.AngleAxis(-reach, Vector3.right);
            Quaternion forearm = pose * Quaternion.AngleAxis(-bend, Vector3.right);
            // The stored bind is multiplied in last, so the angles describe the arm's aim whatever
            // the bone's authored axes. The upper arm must be set before the forearm, since both
            // are world rotations.
            riderBones[arm].rotation = pose * ridingBind[2 * h];
            riderBones[arm + 1].rotation = forearm * ridingBind[2 * h + 1];
            // The hand gets no bind: its turn, pitch and deviation are taken straight from the
            // forearm's frame.
            riderBones[arm + 2].rotation = forearm * Quaternion.AngleAxis(side * turn, Vector3.up) * Quaternion.AngleAxis(-pitch, Vector3.right)
                * Quaternion.AngleAxis(-side * deviate, Vector3.forward);
        }

        // Curls the four fingers of a rider's hand and turns the thumb chain between its open and gripping aims.
        void RidingHand(int h, float close, float spread, float signal, float strength)
        {
            // captain.all holds each hand's thumb chain at root, root+1 and root+2 and four
            // three-joint fingers from root+3, so the left hand uses 23 to 37 and the right 42 to
            // 56.
            int root = h == 0 ? 23 : 42;
            float side = h == 0 ? -1f : 1f;
            // the sign is applied once, so the left hand mirrors the right exactly
            Vector3 Align(float outwards, float down, float across) => new Vector3(side * outwards, -down, across);
            for (int i = 0; i < 4; i++)
            {
                int joint = root + 3 + 3 * i;
                // bend runs 0, 1/3, 2/3, 1 from the first finger to the fourth.
                float bend = i / 3f;
                float unbent = 1f - close;
                // While the hand is open, the first finger curls a little less than close and the
                // fourth a little more; signal opens the first finger and strength tightens the
                // last. Example: close 0.5 with no signal or strength gives 0.465 on the first
                // finger and 0.5415 on the fourth.
                float curled = Mathf.Clamp01(close + unbent * (0.083f * bend - 0.070f * (1f - bend))
                    - 0.049f * signal * (1f - bend) + 0.022f * strength * bend);
                // Each joint lerps between its open and curled angle, so curled 0.465 gives 34.7
                // degrees at the base joint.
                float knuckles = Mathf.Lerp(4f, 70f, curled), knuckle = Mathf.Lerp(4f, 91f, curled), tip = Mathf.Lerp(1f, 49f, curled);
                // Spread fans the fingers about a centre near the second finger: the first gets
                // -5.94 times spread and the fourth 9.07 times.
                float fan = (i - 1.32f) * spread * (i == 3 ? 5.4f : 4.5f);
                captain.all[joint].localRotation = Quaternion.Euler(fan, side * (i - 1.5f) * spread, -side * knuckles);
                captain.all[joint + 1].localRotation = Quaternion.AngleAxis(-side * knuckle, Vector3.forward);
                captain.all[joint + 2].localRotation = Quaternion.AngleAxis(-side * tip, Vector3.forward);
            }

            // At close 0 the thumb still takes 0.075 of the grip, and the weight reaches 1 at
            // close of about 0.995.
            float thumbGrip = Mathf.Clamp01(0.075f + 0.93f * close);
            Quaternion bind = Quaternion.FromToRotation(Align(-5.2f, 8.5f, 6.3f), Align(-0.28f, 0.76f, 0.6f + 0.29f * spread));
            Quaternion grip = Quaternion.FromToRotation(Align(-5.2f, 8.5f, 6.3f), Align(-0.796f, 0.58f, 0.284f));
            Quaternion extended = Quaternion.FromToRotation(Align(-3.6f, 8.2f, 3.0f), Align(-0.557f, 0.704f, -0.48f));
            Quaternion edge = Quaternion.FromToRotation(Align(-1.5f, 7.4f, 1.6f), Align(0.045f, 0.497f, -0.861f));
            // The later thumb joints slerp toward the inverse of the previous target times their
            // own, so at weight 1 the rotations telescope: the second joint's accumulated rotation
            // is extended and the third's is edge.
            captain.all[root].localRotation = Quaternion.Slerp(bind, grip, thumbGrip);
            captain.all[root + 1].localRotation = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(grip) * extended, thumbGrip);
            captain.all[root + 2].localRotation = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(extended) * edge, thumbGrip);
        }

        /// <summary>
        /// Takes twelve motion signals plus StrikePhase, and relies on ridingBind, traces, pennon
        /// and fly being set by BindSaddle.
        /// </summary>
        void Ride(float t, float sway, float moving, float breath, float look, float load, float drive, float tail, float order, float hurt, float down, float land)
        {
            float brace = chargeBrace, turn = turnAccent;
            float wound = blow.x * hurt;
            float flutter = Mathf.Sin(t * 3.7f);
            float trim = Mathf.Sin(t * 2.32f - 0.7f);
            // the strike's progress drives the signalling arm and hand
            float cross = Mathf.Clamp01(StrikePhase);
            float armLift = liftArm.Evaluate(cross);
            float hold = foldArm.Evaluate(cross);
            float handTurn = turnHand.Evaluate(cross), release = commandRelease.Evaluate(cross);
            // Once the active signals sum past 1, charge saturates, and ease = 1 - charge scales
            // the idle gestures below, so they vanish while the rider is moving, ordering or hit.
            float charge = Mathf.Clamp01(order + drive + brace + moving + hurt + down + land), ease = 1f - charge;
            // two salutes on different beats and a glance, faded out while anything else is going on
            float period = Mathf.Repeat(t, 13.76f);
            // The second salute is subtracted at 0.75 weight, so it turns the other way and less
            // far.
            float salute = (Bell(2.18f, 2.80f, 4.83f, period) - 0.75f * Bell(9.43f, 10.37f, 11.91f, period)) * ease;
            float regard = (Bell(2.42f, 3.27f, 5.18f, period) - 0.79f * Bell(9.65f, 10.85f, 12.34f, period)) * ease;
            float glance = Bell(5.32f, 6.16f, 7.27f, period) * ease, between = Bell(5.71f, 6.44f, 7.72f, period) * ease;
            float carry = sway * 0.57f + 0.28f * moving;
            float pennonSwing = (0.64f * Mathf.Sin(t * 1.35f - 0.34f) + 0.36f * Mathf.Sin(t * 1.89f + 0.81f)) * ease;
            float carriage = drive + 0.46f * tail, outline = Bell(0.550f, 0.698f, 0.955f, cross);
            // pitch is shared: it rolls bone 1 fully and bone 2 at 0.51 weight.
            float pitch = 1.86f * sway - 5f * turn + 5f * wound + 1.69f * regard;

            // The torso, head and both shoulders move on their own bones.
            riderBones[0].localRotation = Quaternion.Euler(0.87f * carry + CommanderScale * brace - 1.1f * load, -1.33f * sway + 1.55f * regard, -1.04f * sway + 0.77f * turn);
            riderBones[1].localRotation = Quaternion.Euler(4f + 1.19f * breath + 1.55f * between - 6f * load + 6f * drive + 8f * brace - 7f * hurt
                + 4f * tail + 19f * down + 3f * land, -3f - 4.10f * load + 5.7f * armLift + 3.8f * regard - 1.2f * sway, -pitch);
            captain.sternum.localRotation = Quaternion.Euler(-2f * order + 0.76f * pennonSwing + 2f * brace + 3f * outline + 1.7f * glance,
                -4f * load + 5f * handTurn - 6f * wound + 3f * regard + 2.10f * look, -6f * wound + 1.53f * look + 1.19f * drive);
            captain.neck.localRotation = Quaternion.Euler(-3f * brace + 1.10f * drive + 3.10f * glance, 3f * load - 0.87f * breath + 9f * turn + 3f * salute, 2f * hurt);
            riderBones[2].localRotation = Quaternion.Euler(-3f - 0.89f * breath + 2f * load - 4f * drive - 5f * brace + 7f * hurt + 29f * down + 6f * glance - 2.3f * handTurn,
                4f + 4f * load - 8f * handTurn + 4f * look * ease + 12f * salute - 4f * between, 0.51f * pitch - 3f * hurt - 2.6f * salute + 1.4f * glance);
            captain.leftCollar.localRotation = Quaternion.Euler(-1f - 5f * armLift - 2f * land, 1f + 7f * armLift - 3f * load, -5f * armLift - 1.2f * pennonSwing);
            captain.rightCollar.localRotation = Quaternion.Euler(-breath + 2f * brace, -4f * load + 3f * drive + 2f * between, 2f * tail + 0.98f * pennonSwing);
            float signal = Mathf.Clamp01(release);

            // The arguments run reach, bend, flare, yaw, turn, pitch, deviate. armLift adds 78
            // degrees of reach per unit, and handTurn adds 76 degrees of hand turn per unit
            // during a strike.
            RidingArm(0, 17f + 1.5f * pennonSwing + 2.8f * regard + 3f * between + 8f * brace - 2f * carry + 78f * armLift + 4f * land - 8f * hurt - 6f * down,
                74f - 1.7f * pennonSwing + 5f * between - 4f * brace + 1.36f * carry + 64f * hold + 6f * hurt - 24f * down + 3f * land,
                11.6f + 1.1f * look + 1.17f * sway + 2f * brace + 13f * load + 6f * drive - 3f * outline + 4f * hurt, 14f + 1.7f * pennonSwing + 2f * between - 40f * armLift + 2f * load - 2f * turn + CommanderScale * regard,
                -25f + 2.40f * pennonSwing + 76f * handTurn - 11f * outline - 9f * brace - 5f * between, -4f + 1.8f * pennonSwing + 2.9f * carry - 6f * load + 5f * handTurn - 9f * outline + 3f * brace - 8f * down,
                4f - 6f * load - 2f * handTurn - 3f * brace + 1.55f * trim);
            RidingArm(1, 12f + 1.5f * pennonSwing - 5f * between - 4f * load + 4f * drive + 10f * brace + 1.4f * carry + 2f * land - 4f * hurt - 3f * down,
                78f - 1.4f * pennonSwing + 10f * between + 9f * load - 5f * drive - 7f * brace - 1.2f * carry - 5f * land + 5f * hurt - 12f * down,
                14.70f + 1.35f * regard + 1.45f * sway + 1.5f * load + 3f * brace, -13f + 3f * between - 5f * drive + 1.35f * look + 2f * turn,
                -28f + 2f * pennonSwing - 6f * between - 4f * drive + 4f * brace, -3f - 1.4f * pennonSwing + 2f * carry + 1.6f * load + 3f * between,
                7f + 2f * pennonSwing + 3f * brace + 2f * land);
            // level opens over cross 0.015 to 0.22 and closes over 0.765 to 0.968. At cross 0.5 it
            // is 1, so the left hand takes the clear value.
            float level = Ramp(0.015f, 0.220f, cross) * (1f - Ramp(0.765f, 0.968f, cross));
            float grip = 0.693f + 0.018f * pennonSwing + 0.048f * between + 0.071f * brace + 0.023f * moving + 0.022f * hurt,
                  clear = 0.340f - 0.300f * release + 0.081f * outline;
            // The left hand moves between grip and clear by level, and its spread grows from 0.031
            // to 0.348 as signal goes from 0 to 1.
            RidingHand(0, Mathf.Lerp(grip, clear, level), 0.031f + 0.317f * signal, signal, carriage);
            RidingHand(1, 0.758f + 0.012f * pennonSwing + 0.037f * load + 0.039f * brace + 0.040f * between, 0.008f, 0f, carriage + brace);
            // Runs only after both arms and hands have their final rotations.
            captain.ResolveTwist();

            body.Set("Silk.L", 6f * look - 6f * brace + 9f * tail + 11f * sway - 4f * breath, 7f * flutter, 3f * trim);
            body.Set("Silk.R", 6f * look - 6f * brace + 9f * tail - 11f * sway + 3f * breath, -6f * trim, 4f * flutter);

            // trail is shared by both train flaps; flutter is added with the side sign, so the
            // flaps flutter in opposite directions.
            float trail = 2.1f * trim + 5.3f * moving + 5.6f * brace + 4.2f * tail + 1.7f * land;
            for (int side = 0; side < 2; side++)
            {
                // The leg chains start at 6 and 12, and lateral is -1 for the first, so lean
                // mirrors sway between the legs.
                int limb = 6 + side * 6;
                float lateral = side == 0 ? -1f : 1f, lean = lateral * sway;
                riderBones[limb].localRotation = Quaternion.Euler(0.72f * lean + 0.89f * brace, 0f, 0f);
                riderBones[limb + 1].localRotation = Quaternion.Euler(-1.70f * lean + 2.50f * brace + drive + 2f * down, 0f, 0f);
                riderBones[limb + 2].localRotation = Quaternion.Euler(1.40f * lean - 2f * brace + 2f * tail, lateral * (1.40f * look + 2f * brace), 0f);
                captain.RollToe(side, 0.7f * breath - 2f * lean);
                captain.Set(side == 0 ? "Apron.L" : "Apron.R", -0.55f * breath + 0.71f * lean + 1.3f * drive, 0f, 0f);
                captain.Set(side == 0 ? "Apron.L hem" : "Apron.R hem", 0.63f * trim + 0.71f * tail, 0.7f * look, 0f);
                captain.Set(side == 0 ? "Train.L" : "Train.R", trail + 0.7f * lateral * flutter, 2f * look - 2.4f * turn, 1.2f * flutter);
                captain.Set(side == 0 ? "Train.L hem" : "Train.R hem", 2.8f * Mathf.Sin(t * 3.15f - 0.94f * side) + 2.2f * lean - 3f * tail, 3.5f * flutter - 2f * look + 4f * turn, 2.3f * look);
            }

            pennon.localRotation = Quaternion.Euler(2.7f * trim + 3.2f * brace, 7.8f * flutter + 6f * moving + 3.6f * look, 1.8f * look);
            fly.localRotation = Quaternion.Euler(4f * flutter + 3.6f * tail, 14f * Mathf.Sin(t * 3.7f - 0.94f) + 9f * turn + 5f * sway, 4.8f * trim);
            // charge becomes the cord's tension and level its release, tying the cord to the same
            // window as the signalling hand.
            FollowHand(0.004f * flutter + 0.009f * sway, charge, level);
        }

        // Both cords run from the hands, sagging in an arc between their ends.
        void FollowHand(float bounce, float tension, float release)
        {
            // The cord's end points are fixed offsets in the hand bones 11 and 5, which RidingArm
            // sets last, so they are read after Ride has posed them.
            Vector3 rightFollower = riderBones[11].TransformPoint(-0.0106f, -0.0278f, 0.0008f);
            Vector3 leftFollower = riderBones[5].TransformPoint(0.0111f, -0.0285f, 0.0009f);
            Transform shoulders = bones[1];
            Vector3 restingHand = shoulders.TransformPoint(-0.087f, 0.321f + bounce, -0.184f);
            // Release 0 puts the anchor on the left hand's point, and release 1 on the resting
            // point on bones[1].
            Vector3 rightAnchor = Vector3.Lerp(leftFollower, restingHand, release);   // the point to which the cord runs across from the left hand
            // The apex sits below the midpoint between the right hand's point and the anchor,
            // rising with tension and sinking with release.
            Vector3 apex = Vector3.Lerp(rightFollower, rightAnchor, 0.5f) + shoulders.TransformVector(new Vector3(0f, -0.025f - 0.019f * release + 0.008f * tension, 0.038f));

            // Chain 0 runs rightFollower, then apex, then joints 2 to 6 from the anchor to its
            // hand point; chain 1 fills all seven joints starting from rightFollower.
            traces[0, 0].position = rightFollower;
            traces[0, 1].position = apex;

            for (int side = 0; side < 2; side++)
            {
                bool right = side == 0;
                // The hand end of each chain is fixed on bones[3], at x -0.143 for chain 0 and
                // 0.171 for chain 1.
                Vector3 hand = bones[3].TransformPoint((right ? -0.157f : 0.157f) + 0.014f, 0.064f, 0.028f);
                Vector3 sag = shoulders.TransformVector(right
                    ? new Vector3(-0.062f, 0.015f + bounce - 0.010f * tension, -0.019f)
                    : new Vector3(0.042f, 0.006f + bounce + 0.004f * tension, -0.012f));
                int from = right ? 2 : 0;
                for (int i = from; i <= 6; i++)
                {
                    // For chain 0, along is 0, 0.25, 0.5, 0.75 and 1 over joints 2 to 6; for chain
                    // 1 it steps by 1/6.
                    float along = (i - from) / (6f - from);
                    // sin(along*pi) is zero at both ends and 1 in the middle, so the ends stay on
                    // their points and joint 4 of chain 0 takes the full sag.
                    traces[side, i].position = Vector3.LerpUnclamped(right ? rightAnchor : rightFollower, hand, along)
                        + Mathf.Sin(along * Mathf.PI) * sag;
                }
            }
        }

        /// <summary>
        /// InverseLerp clamps to 0..1 before smoothing, so values below lo give 0 and above hi give
        /// 1; Ramp(0.35, 0.55, 0.45) is 0.5.
        /// </summary>
        static float Ramp(float lo, float hi, float t) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(lo, hi, t));

        /// <summary>
        /// Legs for walkers whose stride comes from BoardStride. The bones at 3 and 9, and the two
        /// after each, are zeroed; then each leg gets its fall angles and a solved foot.
        /// </summary>
        void SpecialistSteps(float travel, float down, float width, float height)
        {
            for (int s = 0; s < 2; s++)
            {
                int arm = 3 + 6 * s, leg = arm + 3;
                Rotate(arm, 0f, 0f, 0f);
                Rotate(arm + 1, 0f, 0f, 0f);
                Rotate(arm + 2, 0f, 0f, 0f);
                // Foot returns this side's forward offset, and its lift through the out parameter.
                float dir = s == 0 ? 1f : -1f, stride = BoardStride.Foot(travel, s == 0, out float lift);

                // This is the pose SolveBoot blends back to as down rises: 26, 55 and 25 degrees
                // added to a slight standing bend.
                Rotate(leg, -12f - 26f * down, 0f, 0f);
                Rotate(leg + 1, 24f + 55f * down, 0f, 0f);
                Rotate(leg + 2, -12f - 25f * down, 0f, 0f);

                // height is the ankle's rest height and width its sideways offset, mirrored by dir
                // as in PlantBoot.
                SolveBoot(leg, dir, transform.TransformPoint(new Vector3(-dir * width, height + 0.064f * lift, stride)), lift, down);
            }
        }

        /// <summary>
        /// rowan switches a handful of constants: a lower stance, slower breath, smaller sway and
        /// wider feet.
        /// </summary>
        void ScoutBody(float t, float step, float action, float hurt, float down, float load, bool rowan)
        {
            float travel = Mathf.SmoothStep(0f, 1f, step);
            float stride = travel * 2f * Mathf.PI, foot = Mathf.Sin(stride);
            float bob = Mathf.Sin(travel * Mathf.PI), breath = Mathf.Sin(t * (rowan ? 1.56f : 2.10f)), sway = Mathf.Sin(t * 0.94f);
            // wound is a short window that rises over phase 0.32 to 0.38 and falls away by 0.66;
            // it is zero when no phase runs.
            float wound = StrikePhase < 0f ? 0f : Ramp(0.32f, 0.38f, StrikePhase) * (1f - Ramp(0.38f, 0.66f, StrikePhase));
            float rest = 1f - action;
            // drive lowers the pelvis by 0.074 per unit.
            float drive = BoardStride.Transfer(travel);

            bones[0].localPosition = pelvis + new Vector3(0.016f * foot + (rowan ? 0.004f : 0.013f) * sway * rest,
                (rowan ? -0.055f : -0.036f) - 0.045f * action + 0.004f * breath - 0.074f * drive - 0.024f * hurt - 0.24f * down,
                0.014f * action - 0.018f * wound - 0.023f * hurt);

            Rotate(0, 3f + 16f * down, -11f + 9f * foot, 2f * sway * rest + 13f * down);
            Rotate(1, (rowan ? 6f : 2f) + breath * rest + 3f * action - 9f * hurt - 4f * wound + 12f * down,
                21f + 9f * action - 14f * foot + 4f * wound, 3f * foot + 6f * hurt);
            Rotate(2, (rowan ? -7f : -3f) - breath * rest + 7f * hurt + 8f * load, -12f - 6f * action + rest * sway * (rowan ? 2f : 7f), -3f * action);

            // The legs take the same smoothed stride travel as the body, so steps and body motion
            // stay in phase.
            SpecialistSteps(travel, down, rowan ? 0.142f : 0.129f, 0.0773f);

            Rotate(15, 2f * breath - 7f * bob + 4f * hurt, 3f * foot, 2f * sway);
            // bob is 0 at both ends of a step and 1 at travel 0.5, where these two bones take their
            // full -7 and -12 degree offsets.
            Rotate(16, 3f * Mathf.Sin(t * 1.8f - 0.55f) - 12f * bob - 4f * wound, 6f * bob * Mathf.Sin(stride - 0.48f), 3f * sway);
        }
    }
}
