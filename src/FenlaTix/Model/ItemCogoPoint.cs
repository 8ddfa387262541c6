/*
 * Plain data holder pairing a point number with its description.
 */
namespace FenlaTix.Model
{
    public sealed class ItemCogoPoint
    {
        public int PointNumber { get; set; }
        public string Description { get; set; }
    }
}
