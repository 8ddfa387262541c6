/*
 * Contract for loading and saving the report format settings as one object.
 */
using Reporting.Models;

namespace Reporting.Storage
{
    public interface ISettingsRepository
    {
        ReportFormatSettings Load();
        void Save(ReportFormatSettings settings);
    }
}
