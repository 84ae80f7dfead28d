/*
 * The motion's shared data and the stances that have no file of their own: the strike curves
 * each role samples, the shader property ids, the last blow, the rider's arm binds, the Warden's
 * four-legged stance, the street and caster stance, the default body, the two-bone Reach and the
 * Archer's bow string, and the enhanced figure's surface.
 */
using UnityEngine;

namespace Valrerex
{
    public sealed partial class CompanyMotion : MonoBehaviour
    {
        /// <summary>
        /// Reach curves over the strike phase, each rising to 1 at its role's contact and falling
        /// back by the end; kingCurl closes the King's fingers, and command, liftArm, foldArm,
        /// turnHand and commandRelease drive the Warden and the rider's signalling arm.
        /// </summary>
        static readonly AnimationCurve kingReach = Track(0, 0, 0, .3f, .2f, 1.5f, .55f, 1, 0, .85f, .3f, -2, 1, 0, 0),
            bodyDrive = Track(0, 0, 0, .32f, .55f, 2, .55f, 1, 0, 1, 0, 0),
            astral = Track(0, 0, 0, .34f, .6f, 2, .5f, 1, 0, 1, 0, 0),
            ember = Track(0, 0, 0, .18f, .4f, 2.5f, .34f, 1, 0, 1, 0, 0),
            chill = Track(0, 0, 0, .25f, .5f, 2, .4f, 1, 0, 1, 0, 0),
            kingCurl = Track(0, .2f, 0, .5f, 1, 0, 1, .2f, 0),
            command = Track(0, 0, 0, .45f, 1, 0, 1, 0, 0),
            liftArm = Track(0, 0, 0, .3f, 1, 0, .7f, .8f, 0, 1, 0, 0),
            foldArm = Track(0, 1, 0, .25f, 0, 0, .8f, 0, 0, 1, 1, 0),
            turnHand = Track(0, 0, 0, .4f, 1, 0, 1, 0, 0),
            commandRelease = Track(0, 0, 0, .55f, 0, 0, .7f, 1, 0, 1, 0, 0);
        static readonly int CentreA = Shader.PropertyToID("_CentreA"), CentreB = Shader.PropertyToID("_CentreB"),
            Tilt = Shader.PropertyToID("_Tilt"), ChargeInk = Shader.PropertyToID("_ChargeInk"),
            SkullFrame = Shader.PropertyToID("_SkullFrame"), LeftEye = Shader.PropertyToID("_LeftEye"),
            RightEye = Shader.PropertyToID("_RightEye"), Expression = Shader.PropertyToID("_Expression"),
            ModelFrame = Shader.PropertyToID("_ModelFrame"), Dye = Shader.PropertyToID("_Dye"),
            Threshold = Shader.PropertyToID("_Threshold"), Left = Shader.PropertyToID("_Left"), Right = Shader.PropertyToID("_Right");
        /// <summary>
        /// The PerformanceSkin asset of each Craft, by its name.
        /// </summary>
        static readonly string[] titles = System.Enum.GetNames(typeof(Craft));
        /// <summary>
        /// The last blow taken, flat and in local space, set by Struck.
        /// </summary>
        private Vector3 blow = Vector3.back;
        private readonly Quaternion[] ridingBind = new Quaternion[4];
        /// <summary>
        /// The seat on the mount's spine where the rider's root joint sits.
        /// </summary>
        private Vector3 seatInSpine = new Vector3(0f, .62f, .08f);

        /// <summary>
        /// True while the figure runs on its enhanced Frame.
        /// </summary>
        private bool Enhanced => body != null && body.skin;

        /// <summary>
        /// The tailored material of a Craft, beside its PerformanceSkin.
        /// </summary>
        static Material Dress(Craft kind) => Resources.Load<Material>("Performances/" + titles[(int)kind] + " dress");

        private static bool GroundCaster(string n) => n == "Pyromancer" || n == "Frostweaver" || n == "Aldous the Archmage";

        private void LightFigure() =>
            body.Surface(energyState, faceState, Palm(5), Palm(11),
                focusOwner ? new Vector4(focusOwner.Arrival, focusOwner.Fade, focusOwner.SurfaceOpacity, 0) : new Vector4(1, 1, 1, 0));

        /// <summary>
        /// Units with a held weapon take the marksman's stance; the rest stand as casters.
        /// </summary>
        private void PoseBody(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            if (weapon) MarksmanPose(t, step, Mathf.Sin(2 * Mathf.PI * step), swing, recoil, fall);
            else CompanyStance(t, step, swing, recoil, arrival, fall, false);
        }

        /// <summary>
        /// A brawler keeps both fists up and throws the right hand; a caster opens both hands
        /// forward and raises the right as the strike lands.
        /// </summary>
        private void CompanyStance(float t, float step, float swing, float recoil, float arrival, float fall, bool brawler)
        {
            float a = StrikePhase, dead = fall * fall;
            float load = a < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, .3f, a) * (1 - Ramp(.32f, .5f, a));
            float deliver = a < 0 ? Mathf.Clamp01(swing) : Ramp(.3f, .52f, a) * (1 - Ramp(.56f, .95f, a));
            float phase = 2 * Mathf.PI * Mathf.SmoothStep(0, 1, step), foot = Mathf.Sin(phase), breath = Mathf.Sin(t * 2.2f);
            float jolt = recoil * (1 - deliver);
            bones[0].localPosition = pelvis + new Vector3(.015f * foot, -.04f + .005f * breath + .012f * foot * foot - .02f * load - .02f * jolt - .22f * dead - .07f * (1 - arrival), .015f * deliver - .025f * jolt);
            Rotate(0, 3 + 20 * dead, 6 * foot + (brawler ? 8 : 0) * load, 15 * dead);
            Rotate(1, 3 + breath - 5 * load + 7 * deliver - 14 * jolt, 10 * foot + (brawler ? -30 : -12) * deliver + 12 * load, 6 * jolt);
            Rotate(2, -6 - breath + 7 * jolt, -4 * foot + (brawler ? 30 : 12) * deliver, -3 * load);
            Vector3 lead = brawler ? new Vector3(.02f, -.1f, .22f) : new Vector3(-.03f, -.16f, .18f + .1f * deliver);
            Vector3 rear = brawler ? Vector3.Lerp(new Vector3(-.03f, -.12f, .16f) + new Vector3(.05f, -.04f, -.05f) * load, new Vector3(-.07f, 0, .3f), deliver)
                : new Vector3(.03f, -.16f + .12f * deliver, .18f + .12f * deliver);
            PoseArm(3, -1, lead, .46f, 8, dead);
            PoseArm(9, 1, rear, .5f + .3f * load, 14 + 16 * deliver, dead);
            for (int s = 0; s < 2; s++)
            {
                int o = 6 + 6 * s; float side = s == 0 ? 1 : -1, lift = Mathf.Max(0, -side * foot);
                Rotate(o, -22 * dead, 0, 0); Rotate(o + 1, 52 * dead, 0, 0); Rotate(o + 2, -22 * dead, 0, 0);
                SolveBoot(o, side, transform.TransformPoint(new Vector3(-side * .15f, .08f + .065f * lift, side * (.08f - .11f * (1 - Mathf.Cos(phase))) + .05f * load)), lift, dead);
            }
            Rotate(15, 2 * breath - 6 * dead, 3 * foot, 0);
            Rotate(16, 3 * Mathf.Sin(t * 1.8f) - 8 * dead, -4 * deliver, 0);
        }

        /// <summary>
        /// The Warden on four legs: the body bobs with the gait, the trunk (bones 3 to 5) lifts on
        /// the wind-up and swings down through the blow, and MountStep moves each leg.
        /// </summary>
        private void WardenPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            float a = 2 * Mathf.PI * Mathf.SmoothStep(0, 1, step), dead = fall * fall, breath = Mathf.Sin(t * 1.4f);
            float lunge = StrikePhase < 0 ? Mathf.Clamp01(swing) : Bell(.2f, .45f, .8f, StrikePhase);
            float rear = StrikePhase < 0 ? Mathf.Clamp01(-2 * swing) : Bell(0, .2f, .45f, StrikePhase);
            bones[0].localPosition = pelvis + new Vector3(.01f * Mathf.Sin(a), .012f * Mathf.Abs(Mathf.Sin(a)) + .004f * breath - .05f * recoil - .3f * dead - .06f * (1 - arrival), .04f * lunge - .03f * rear - .03f * recoil);
            Rotate(0, -6 * rear + 5 * lunge + 12 * dead, 3 * Mathf.Sin(a), 14 * dead + 4 * recoil);
            Rotate(1, 2 * breath - 8 * rear + 6 * lunge, 0, 0);
            Rotate(2, -breath + 4 * recoil, 2 * Mathf.Sin(t * .7f), 0);
            Rotate(3, -35 * rear + 40 * lunge - 10 * recoil, 4 * Mathf.Sin(t * 1.1f), 0);
            Rotate(4, -15 * rear + 20 * lunge, 0, 0);
            Rotate(5, -10 * rear + 12 * lunge + 5 * breath, 0, 0);
            for (int i = 0; i < 4; i++) MountStep(i, a, dead);
        }

        /// <summary>
        /// One leg of a four-legged mount, bones 6 + 3·leg to 8 + 3·leg. Diagonal pairs (0 and 3,
        /// 1 and 2) step together; down folds the leg.
        /// </summary>
        private void MountStep(int leg, float a, float down)
        {
            int b = 6 + 3 * leg;
            float phase = a + (leg == 0 || leg == 3 ? 0 : Mathf.PI), swing = Mathf.Sin(phase), lift = Mathf.Max(0, Mathf.Cos(phase));
            Rotate(b, -18 * swing - 20 * down, 0, 0);
            Rotate(b + 1, 25 * lift + 45 * down, 0, 0);
            Rotate(b + 2, -8 * lift - 20 * down + 6 * swing, 0, 0);
        }

        /// <summary>
        /// Two-bone reach of the chain at b so that bone b + 2 sits on target (in the unit's local
        /// space), bending toward pole.
        /// </summary>
        private void Reach(int b, Vector3 target, Vector3 pole)
        {
            Transform shoulder = bones[b], elbow = bones[b + 1], wrist = bones[b + 2];
            Vector3 goal = transform.TransformPoint(target), aim = goal - shoulder.position;
            float upper = Vector3.Distance(shoulder.position, elbow.position), lower = Vector3.Distance(elbow.position, wrist.position);
            if (upper < .008f || lower < .008f || aim.sqrMagnitude < 1e-6f) return;
            float span = Mathf.Clamp(aim.magnitude, Mathf.Abs(upper - lower) + .005f, upper + lower - .004f);
            aim = aim.normalized;
            Vector3 bend = Vector3.ProjectOnPlane(transform.TransformDirection(pole), aim).normalized;
            float ahead = (upper * upper + span * span - lower * lower) / (2 * span);
            Vector3 joint = shoulder.position + aim * ahead + bend * Mathf.Sqrt(Mathf.Max(0, upper * upper - ahead * ahead));
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulder.position, joint - shoulder.position) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position, shoulder.position + aim * span - elbow.position) * elbow.rotation;
        }

        /// <summary>
        /// Pulls the bow string's two halves from the bow tips to the draw hand, and keeps the
        /// arrow on the string until rise releases it.
        /// </summary>
        private void BowDraw(Vector3 drawn, float rise)
        {
            if (!stringTop) { stringTop = weapon.Find("String top"); stringBottom = weapon.Find("String bottom"); shaft = weapon.Find("Arrow"); }
            Vector3 nock = weapon.InverseTransformPoint(transform.TransformPoint(drawn));
            foreach (var (half, tip) in new[] { (stringTop, Vector3.up * .5f), (stringBottom, Vector3.down * .5f) })
            {
                if (!half) continue;
                Vector3 span = nock - tip;
                half.localPosition = (tip + nock) * .5f;
                half.localRotation = Quaternion.FromToRotation(Vector3.up, span);
                half.localScale = new Vector3(1, span.magnitude, 1);
            }
            if (shaft) { shaft.localPosition = nock; shaft.gameObject.SetActive(rise <= 0); }
        }
    }
}
