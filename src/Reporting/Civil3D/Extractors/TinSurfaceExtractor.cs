/*
 * Lists TIN surfaces as report items. Every surface id is opened read-only, and those that cast to
 * TinSurface are yielded with their name, id and this extractor's label.
 */
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Reporting.Models;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Reporting.Civil3D.Extractors
{
    public class TinSurfaceExtractor : ICivilObjectExtractor
    {
        public string ObjectTypeName => "Superfície TIN";

        public IEnumerable<CivilObjectItem> Extract(Autodesk.AutoCAD.DatabaseServices.Transaction tr, CivilDocument doc)
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in doc.GetSurfaceIds())
            {
                // GetSurfaceIds is also the source used by VolumeSurfaceExtractor. This type test
                // is the only filter that picks TIN surfaces out of that shared list.
                if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is TinSurface tin)
                {
                    yield return new CivilObjectItem
                    {
                        Name = tin.Name,
                        ObjectId = id,
                        TypeName = ObjectTypeName
                    };
                }
            }
        }
    }
}
