/*
 * Computes a GradingResult of lines and volumes from a GradingParameters set.
 */
using GradingDesign.Models;

namespace GradingDesign.Services.Interfaces
{
    public interface IGradingCalculatorService
    {
        GradingResult CalculateGrading(GradingParameters parameters);
    }
}
