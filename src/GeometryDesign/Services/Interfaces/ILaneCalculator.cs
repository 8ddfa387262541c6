/*
 * Contract for calculating acceleration lanes, working in place on a RampContext.
 */
using GeometryDesign.Models;

namespace GeometryDesign.Services.Interfaces
{
    public interface ILaneCalculator
    {
        void CalculateAccelerationLanes(RampContext context);
    }
}
