namespace SurfaceCav.Models
{
    /// <summary>
    /// One row of the table; the first row always has zero volumes.
    /// </summary>
    public class ElevationArea
    {
        /// <summary>Cota da área.</summary>
        public double Elevation { get; set; }

        /// <summary>Área na cota.</summary>
        public double Area { get; set; }

        /// <summary>Volume acumulado na cota.</summary>
        public double Volume { get; set; }

        /// <summary>Volume incremental entre a cota atual e a cota anterior.</summary>
        public double VolumeIncremental { get; set; }
    }
}
