using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Reporting.Civil3D.Services;
using Reporting.Models;

namespace Reporting.Services
{
    /// <summary>
    /// Converte CivilObjectItem em objetos (DBObject abertos)
    /// para serem passados aos plugins via FieldDefinition.GetValue.
    /// </summary>
    public class CivilDataService : ICivilDataService
    {
        /// <summary>
        /// Abre para leitura cada objeto com ObjectId válido e
        /// retorna os DBObjects obtidos como "objetos de contexto".
        /// </summary>
        public List<object> GetObjects(IEnumerable<CivilObjectItem> items)
        {
            // Items with an invalid ObjectId are skipped, so the result may be shorter than the
            // input and order follows the input.
            var results = new List<object>();

            foreach (var item in items)
            {
                // Open is used outside any transaction, so each returned DBObject stays open for
                // read and the caller must close or dispose it.
                if (!item.ObjectId.IsValid) continue;

                // Abrir o objeto e passar como contexto
                var obj = item.ObjectId.Open(OpenMode.ForRead);
                if (obj != null)
                    results.Add(obj);
            }

            return results;
        }
    }
}
