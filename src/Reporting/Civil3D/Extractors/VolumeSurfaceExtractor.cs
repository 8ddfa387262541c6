/*
 * Lists volume surfaces as report items. It walks the same surface id list as the TIN extractor,
 * opens each id read-only and yields those that cast to TinVolumeSurface, tagged with this
 * extractor's label.
 */
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Reporting.Models;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Reporting.Civil3D.Extractors
{
    public class VolumeSurfaceExtractor : ICivilObjectExtractor
    {
        public string ObjectTypeName => "Superfície de Volume";

        public IEnumerable<CivilObjectItem> Extract(Autodesk.AutoCAD.DatabaseServices.Transaction tr, CivilDocument doc)
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in doc.GetSurfaceIds())
            {
                // Surfaces of other kinds fail this cast and are skipped. Because the iterator is
                // lazy, the caller's transaction has to stay open while it is enumerated.
                if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is TinVolumeSurface tvs)
                {
                    yield return new CivilObjectItem
                    {
                        Name = tvs.Name,
                        ObjectId = id,
                        TypeName = ObjectTypeName
                    };
                }
            }
        }
    }
}
