/*
 * Lists the fields offered for TIN surfaces in display order; each key equals a dictionary key
 * that CivilSurfaceValueService produces for a TinSurface.
 */
using System.Collections.Generic;
using FenlaTix.Tools.SurfaceReport.Model;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Attributes
{
    public sealed class TinSurfaceAttributeProvider : IAttributeProviderStrategy
    {
        public string SurfaceType => "TinSurface";

        public IReadOnlyList<ReportAttribute> GetAttributes()
        {
            // The editor groups these by Group in first-seen order, giving Identificação (1 item),
            // Áreas (2) and Elevação (2).
            return new[]
            {
            new ReportAttribute{ Group="Identificação", DisplayName="Nome", Key="Name" },
            new ReportAttribute{ Group="Áreas", DisplayName="Área 2D", Key="SurfaceArea2D" },
            new ReportAttribute{ Group="Áreas", DisplayName="Área 3D", Key="SurfaceArea3D" },
            new ReportAttribute{ Group="Elevação", DisplayName="Cota Máxima", Key="MaximumElevation" },
            new ReportAttribute{ Group="Elevação", DisplayName="Cota Mínima", Key="MinimumElevation" }
        };
        }
    }
}
