/*
 * Contract to read a curve as a MivavanPoint list, write a list back, or build a new entity from
 * one.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using RenreBex.Tools.SimplifierLines.Models;

namespace RenreBex.Tools.SimplifierLines.Adapters
{
    public interface ICurveAdapter
    {
        List<MivavanPoint> ExtractPoints();
        void UpdateGeometry(List<MivavanPoint> newPoints);
        Entity CreateNew(List<MivavanPoint> newPoints);
    }
}
