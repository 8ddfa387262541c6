/*
 * Contract for turning ramp parameters into a computed GeometryResult.
 */
using GeometryDesign.Models;

namespace GeometryDesign.Services
{
    public interface IGeometryService
    {
        GeometryResult CalculateRamp(RampParameters parameters);
    }
}
