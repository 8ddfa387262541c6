/*
 * Keeps an ordered list of extractors and picks the first one whose CanExtract accepts an object,
 * so registration order sets priority when several could match.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace ConnectPoints.Tools.TableExport.Extraction
{
    public sealed class TableExtractorRegistry
    {
        private readonly List<ITableExtractor> _extractors = new List<ITableExtractor>();

        public TableExtractorRegistry Register(ITableExtractor extractor)
        {
            // Null is rejected here so the lookup loop never meets a null entry; returning this
            // lets registrations be chained.
            if (extractor == null) throw new ArgumentNullException(nameof(extractor));
            _extractors.Add(extractor);
            return this;
        }

        public bool TryGetExtractor(DBObject obj, out ITableExtractor extractor)
        {
            extractor = null;
            // A null object matches nothing and leaves extractor null.
            if (obj == null) return false;

            foreach (var ext in _extractors)
            {
                if (ext.CanExtract(obj))
                {
                    extractor = ext;
                    return true;
                }
            }

            return false;
        }
    }
}
