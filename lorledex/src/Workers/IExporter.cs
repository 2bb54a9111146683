/*
 * Contract for one export format: FileType names the format and Run carries out the export against
 * the given environment.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.CommandLineHelper;
using lorledex.entities.Enums;
using lorledex.helper;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace lorledex.Workers
{
    public interface IExporter
    {
        public ImportExportFileType FileType { get; }
        public Task Run(LorledexEnvironment env);
    }
}
