/*
 * Transfer shapes for uploaded files and their file-type catalogue; file content travels in Data
 * while BinaryData stays in memory only.
 */
using System;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    public class Files
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public string Data { get; set; }
        public int? ID { get; set; }
        public string NroMatricula { get; set; }
        public string TipoMatricula { get; set; }
        public int? citaID { get; set; }
        public int? paciente { get; set; }
        public string FileDesc { get; set; }
        public string TipoArchivo { get; set; }
        public string TipoArchivoId { get; set; }

        /// <summary>
        /// Newtonsoft skips this property, so serialized output carries the raw bytes only through
        /// Data.
        /// </summary>
        [JsonIgnore]
        public byte[] BinaryData { get; set; }
    }
    public class FileType
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
