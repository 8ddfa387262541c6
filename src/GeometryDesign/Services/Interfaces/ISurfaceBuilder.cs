/*
 * Contract for writing breaklines and a boundary from a RampContext into a GeometryResult.
 */
using GeometryDesign.Models;

namespace GeometryDesign.Services.Interfaces
{
    public interface ISurfaceBuilder
    {
        void BuildBreaklinesAndBoundary(RampContext context, GeometryResult result);
    }
}
