/*
 * A process result extended with a working folder path and a string array named
 * ArrayPropertyFiles.
 */
using lorledex.entities.Base;
using System;

namespace lorledex.api.Entities
{
    public class GDALTransformResult : ProcessResult
    {
        public string WorkingFolder { get; set; }

        public String[] ArrayPropertyFiles { get; set; }

    }
}
