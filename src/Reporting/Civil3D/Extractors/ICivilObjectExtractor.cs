/*
 * Contract for per-type extractors that turn a Civil document's objects into report items inside a
 * transaction the caller supplies.
 */
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Reporting.Models;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Reporting.Civil3D.Extractors
{
    public interface ICivilObjectExtractor
    {
        string ObjectTypeName { get; }
        IEnumerable<CivilObjectItem> Extract(Transaction tr, CivilDocument doc);
    }
}
