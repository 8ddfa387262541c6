using System.Collections.Generic;
using FenlaTix.Tools.SurfaceReport.Model;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Attributes
{
    /// <summary>
    /// Provedor de atributos por tipo de superfície.
    /// Cada implementação cobre um tipo de superfície.
    /// </summary>
    public interface IAttributeProviderStrategy
    {
        /// <summary>
        /// Identifies the surface type this provider covers, since each implementation serves one
        /// type.
        /// </summary>
        string SurfaceType { get; }
        IReadOnlyList<ReportAttribute> GetAttributes();
    }
}
