namespace RoadMarking.Core.Models
{
    /// <summary>
    /// Modo de inserção da marcação viária.
    /// </summary>
    public enum InsertionMode
    {
        /// <summary>
        /// Picks how the placement of a marking is defined.
        /// </summary>
        ByAlignment,
        ByTwoPoints,
        ByPointAndAngle
    }
}
