/*
 * Picks an IReferenceAxis implementation from the runtime type of a drawing object opened
 * read-only in the caller's transaction: alignments get AlignmentAdapter and other curves get
 * CurveAdapter. A null id or any other type returns null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace RoadMarking.Core.Adapters
{
    public static class AxisFactory
    {
        public static IReferenceAxis Create(Transaction tr, ObjectId axisId)
        {
            if (axisId == ObjectId.Null) return null;
            
            DBObject obj = tr.GetObject(axisId, OpenMode.ForRead);
            
            if (obj is Alignment align)
            {
                return new AlignmentAdapter(align);
            }
            
            if (obj is Curve curve)
            {
                return new CurveAdapter(curve);
            }

            return null;
        }
    }
}
