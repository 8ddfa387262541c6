/*
 * Runs the ramp design pipeline for the chosen base and target curves and returns the result its
 * stages fill in. The five injected services share one RampContext and run in a fixed order:
 * base-curve preparation, main ramp, lanes, sanitising, then breaklines and boundary. Each stage
 * reads what the earlier stages wrote into the context. All of this runs inside one transaction on
 * the active document's database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using GeometryDesign.Models;
using GeometryDesign.Utils;
using GeometryDesign.Services.Interfaces;

namespace GeometryDesign.Services
{
    public class GeometryDesignService : IGeometryService
    {
        private readonly ICurvePreparationService _curvePreparation;
        private readonly IRampCoreCalculator _rampCore;
        private readonly ILaneCalculator _laneCalculator;
        private readonly IGeometrySanitizerService _sanitizer;
        private readonly ISurfaceBuilder _surfaceBuilder;

        public GeometryDesignService(
            ICurvePreparationService curvePreparation,
            IRampCoreCalculator rampCore,
            ILaneCalculator laneCalculator,
            IGeometrySanitizerService sanitizer,
            ISurfaceBuilder surfaceBuilder)
        {
            _curvePreparation = curvePreparation;
            _rampCore = rampCore;
            _laneCalculator = laneCalculator;
            _sanitizer = sanitizer;
            _surfaceBuilder = surfaceBuilder;
        }

        /// <summary>
        /// Returns a fresh, unfilled GeometryResult when either id is null or either object is not
        /// a Curve.
        /// </summary>
        public GeometryResult CalculateRamp(RampParameters parameters)
        {
            var result = new GeometryResult();

            if (parameters.BasePolylineId.IsNull || parameters.TargetPolylineId.IsNull)
                return result;

            using (Transaction acTrans = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                Curve baseCurve = acTrans.GetObject(parameters.BasePolylineId, OpenMode.ForRead) as Curve;
                Curve targetCurve = acTrans.GetObject(parameters.TargetPolylineId, OpenMode.ForRead) as Curve;

                if (baseCurve == null || targetCurve == null)
                    return result;

                // The stages work on a clone of the base curve, which is not in the database, so
                // reshaping it leaves the drawn entity unchanged; the target is the database
                // object opened for read. The result object shared here is the one that gets
                // returned.
                var ctx = new RampContext
                {
                    Parameters = parameters,
                    BaseCurve = baseCurve.Clone() as Curve,
                    TargetCurve = targetCurve,
                    GeometryResult = result
                };

                // 1. Serrilhar/Subdividir arco
                _curvePreparation.PrepareBaseCurve(ctx);

                // 2. Malha principal (Pit base)
                _rampCore.CalculateMainRamp(ctx);

                // 3. Faixas de Aceleração e Desaceleração (TaperWidth)
                _laneCalculator.CalculateAccelerationLanes(ctx);

                // 4. Sanitização de cruzamentos (LineSanityChecker)
                _sanitizer.SanitizeRampGeometry(ctx);

                // 5. Geração de Breaklines e Boundary
                _surfaceBuilder.BuildBreaklinesAndBoundary(ctx, result);

                // The commit comes after all five stages; the early return above leaves the using
                // block without a commit.
                acTrans.Commit();
            }

            return result;
        }
    }
}
