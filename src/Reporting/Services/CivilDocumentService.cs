/*
 * Serves one Civil 3D object type at a time by routing the request to the injected extractor whose
 * ObjectTypeName matches. That extractor runs inside a transaction on the active drawing's
 * database. The supported types are just the extractors' names, in injection order.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Reporting.Civil3D.Extractors;
using Reporting.Civil3D.Services;
using Reporting.Models;

namespace Reporting.Services
{
    /// <summary>
    /// Orquestra o escaneamento de tipos Civil3D usando os extractors.
    /// </summary>
    public class CivilDocumentService : ICivilDocumentService
    {
        private readonly IEnumerable<ICivilObjectExtractor> _extractors;

        public CivilDocumentService(IEnumerable<ICivilObjectExtractor> extractors)
        {
            _extractors = extractors;
        }

        public IEnumerable<string> GetSupportedTypes()
            => _extractors.Select(e => e.ObjectTypeName);

        public List<CivilObjectItem> GetObjectsByType(string objectType)
        {
            var result = new List<CivilObjectItem>();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core
                               .Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return result;

            // If two extractors share a name, the first one wins. An unknown type or no open
            // document returns an empty list rather than throwing.
            var extractor = _extractors.FirstOrDefault(e => e.ObjectTypeName == objectType);
            if (extractor == null) return result;

            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var civilDoc = CivilApplication.ActiveDocument;
                // AddRange enumerates the extractor's result while the transaction is still open,
                // so lazily produced items are read before it is disposed.
                result.AddRange(extractor.Extract(tx, civilDoc));
                // Committing ends the read-only transaction normally; disposing it without a
                // commit would abort it instead.
                tx.Commit();

                return result;
            }
        }
    }
}
