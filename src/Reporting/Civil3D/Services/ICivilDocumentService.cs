/*
 * Contract that names the object types available for reporting and lists a document's items of one
 * such type.
 */
using Reporting.Models;
using System.Collections.Generic;

namespace Reporting.Civil3D.Services
{
    public interface ICivilDocumentService
    {
        IEnumerable<string> GetSupportedTypes();
        List<CivilObjectItem> GetObjectsByType(string objectType);
    }
}
