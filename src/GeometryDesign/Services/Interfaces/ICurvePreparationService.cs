/*
 * Contract for preparing the base curve, working in place on a RampContext.
 */
using GeometryDesign.Models;

namespace GeometryDesign.Services.Interfaces
{
    public interface ICurvePreparationService
    {
        void PrepareBaseCurve(RampContext context);
    }
}
