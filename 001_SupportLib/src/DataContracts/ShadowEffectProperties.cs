/*
 * Holds five shadow settings, with a combined hash and a comma-joined text form.
 */
namespace SupportLib.DataContracts
{
    public class ShadowEffectProperties
    {
        public double Direction { get; set; }
        public double Depth { get; set; }
        public double BlurRadius { get; set; }
        public double Opacity { get; set; }
        public string Color { get; set; }

        /// <summary>
        /// Starts at 17, then for Direction, Depth, Opacity and Color in turn multiplies by 23 and
        /// adds that member's hash. BlurRadius is not mixed in. Color must be non-null here.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + Direction.GetHashCode();
            hash = hash * 23 + Depth.GetHashCode();
            hash = hash * 23 + Opacity.GetHashCode();
            hash = hash * 23 + Color.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            // Example: 315, 5, 10, 0.5, "Black" gives "315,5,10,0.5,Black" under a culture with a
            // dot decimal separator.
            return string.Format("{0},{1},{2},{3},{4}", Direction, Depth, BlurRadius, Opacity, Color);
        }
    }
}
