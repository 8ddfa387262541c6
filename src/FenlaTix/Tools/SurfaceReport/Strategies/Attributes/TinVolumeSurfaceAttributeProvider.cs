/*
 * Lists the fields offered for TIN volume surfaces; each Key matches a dictionary key that
 * CivilSurfaceValueService fills from a TinVolumeSurface.
 */
using System.Collections.Generic;
using FenlaTix.Tools.SurfaceReport.Model;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Attributes
{
    public sealed class TinVolumeSurfaceAttributeProvider : IAttributeProviderStrategy
    {
        public string SurfaceType => "TinVolumeSurface";

        public IReadOnlyList<ReportAttribute> GetAttributes()
        {
            // A name and three volumes, which the editor shows as two groups: Identificação and
            // Volumes.
            return new[]
            {
            new ReportAttribute{ Group="Identificação", DisplayName="Nome", Key="Name" },
            new ReportAttribute{ Group="Volumes", DisplayName="Corte", Key="CutVolume" },
            new ReportAttribute{ Group="Volumes", DisplayName="Aterro", Key="FillVolume" },
            new ReportAttribute{ Group="Volumes", DisplayName="Volume Líquido", Key="NetVolume" }
        };
        }
    }
}
