/*
 * Lists the document's alignments as report items. Each id from the alignment list is opened
 * read-only in the caller's transaction, and those that open as an Alignment are yielded with
 * their name, id and this extractor's type label.
 */
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Reporting.Models;
using System.Collections.Generic;

namespace Reporting.Civil3D.Extractors
{
    public class AlignmentExtractor : ICivilObjectExtractor
    {
        public string ObjectTypeName => "Alinhamento";

        /// <summary>
        /// This is a lazy iterator, so objects are opened only as the caller enumerates. The
        /// transaction must stay open until enumeration ends.
        /// </summary>
        public IEnumerable<CivilObjectItem> Extract(Autodesk.AutoCAD.DatabaseServices.Transaction tr, CivilDocument doc)
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in doc.GetAlignmentIds())
            {
                if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Alignment aln)
                {
                    yield return new CivilObjectItem
                    {
                        Name = aln.Name,
                        ObjectId = id,
                        TypeName = ObjectTypeName
                    };
                }
            }
        }
    }
}
