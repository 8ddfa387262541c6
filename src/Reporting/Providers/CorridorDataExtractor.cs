/*
 * Finds the corridor baseline that follows a given alignment by scanning every corridor of the
 * active Civil document, returning the first baseline whose alignment id matches, or null when
 * none does.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Linq;

namespace Reporting.Providers
{
    public static class CorridorDataExtractor
    {
        public static Autodesk.Civil.DatabaseServices.Baseline GetActiveBaseline(Autodesk.Civil.DatabaseServices.Alignment alig, Transaction tr)
        {
            foreach (ObjectId corId in CivilApplication.ActiveDocument.CorridorCollection)
            {
                if (tr.GetObject(corId, OpenMode.ForRead) is Corridor corridor)
                {
                    // If several corridors use the alignment, the first match in collection order
                    // wins.
                    Baseline activeBaseline = corridor.Baselines.FirstOrDefault(b => b.AlignmentId == alig.ObjectId);
                    if (activeBaseline != null) return activeBaseline;
                }
            }
            return null;
        }
    }
}
