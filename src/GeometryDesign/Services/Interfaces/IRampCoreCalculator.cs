/*
 * Contract for calculating the main ramp, with its results left in the RampContext.
 */
using GeometryDesign.Models;

namespace GeometryDesign.Services.Interfaces
{
    public interface IRampCoreCalculator
    {
        void CalculateMainRamp(RampContext context);
    }
}
