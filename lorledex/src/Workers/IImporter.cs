/*
 * Same shape as IExporter on the import side: FileType names the format, and Run works against the
 * given environment.
 */
using lorledex.api.Entities;
using lorledex.entities.Enums;
using System.Threading.Tasks;

namespace lorledex.Workers
{
    public interface IImporter
    {
        public ImportExportFileType FileType { get; }
        public Task Run(LorledexEnvironment env);
    }
}
