/*
 * Contract that maps a set of report items to a list of untyped objects.
 */
using Reporting.Models;
using System.Collections.Generic;

namespace Reporting.Civil3D.Services
{
    public interface ICivilDataService
    {
        List<object> GetObjects(IEnumerable<CivilObjectItem> items);
    }
}
