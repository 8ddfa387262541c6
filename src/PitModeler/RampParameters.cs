namespace PitModeler
{
    /// <summary>
    /// What the palette hands to the Ramp methods. Slopes are percentages (a grade of 10 means 10 %),
    /// lengths are drawing units.
    /// </summary>
    public class RampParameters
    {
        public double SlopeFace { get; set; }
        public double RampHeight { get; set; }
        public double RampSlope { get; set; }
        public double RampWidth { get; set; }
        public double TapperDistance { get; set; }
    }
}
