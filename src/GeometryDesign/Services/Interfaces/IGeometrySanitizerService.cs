/*
 * Contract for sanitizing ramp geometry held in a shared RampContext.
 */
using GeometryDesign.Models;

namespace GeometryDesign.Services.Interfaces
{
    public interface IGeometrySanitizerService
    {
        void SanitizeRampGeometry(RampContext ctx);
    }
}
