namespace Valrerex
{
    /// <summary>
    /// The court's quality settings: LeafRate scales ambient particles and ornaments (0 turns
    /// them off, .48 and above is high quality), KeepAccents 0, 1 or 2 keeps surface accents,
    /// and FullWind plays the wind at full strength.
    /// </summary>
    public static class CourtSettings
    {
        public static float LeafRate = 1f;
        public static int KeepAccents = 2;
        public static bool FullWind = true;
    }

    /// <summary>
    /// The board's layout: one letter per side, the side at negative x first; C is the court.
    /// </summary>
    public static class Battlefields
    {
        public static string Current = "CC";
        public static string Layout() => Current;
    }

    /// <summary>
    /// The stride shared by walkers crossing one tile: a foot's forward offset and lift at a
    /// point of the step, and how much weight is on the legs.
    /// </summary>
    public static class BoardStride
    {
        const float Length = 0.11f;

        /// <summary>
        /// Each foot swings forward through its half of the step and slides back through the other
        /// half; the first foot leads. lift rises and falls while the foot swings.
        /// </summary>
        public static float Foot(float travel, bool first, out float lift)
        {
            float phase = UnityEngine.Mathf.Repeat(travel + (first ? 0f : 0.5f), 1f);
            bool swinging = phase < 0.5f;
            float p = swinging ? phase * 2f : (phase - 0.5f) * 2f;
            lift = swinging ? UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * p) : 0f;
            return swinging ? Length * (2f * p - 1f) : Length * (1f - 2f * p);
        }

        /// <summary>
        /// Weight transfer between feet: 0 at each plant, 1 midway, twice per step.
        /// </summary>
        public static float Transfer(float raw) => UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * raw));
    }
}
