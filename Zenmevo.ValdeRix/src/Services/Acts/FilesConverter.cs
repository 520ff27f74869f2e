/*
 * Turns the file entries stored in an act's XML into Files objects: one per /ACT/Files/File
 * element or, when there are none, from the /ACT root itself. An entry with a positive DBID has
 * its bytes loaded from the database through a separate DBContext and base64-encoded. Acts of type
 * 134 instead yield a single file read from the DiagnosticReport presentedForm.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.ValdeRix.Services.Acts
{
    public class FilesConverter
    {
        public static List<Files> ActoToFiles(Act a, int citaId)
        {
            // <File> es el nuevo diseño adoptado para los archivos, antes es el de la raiz
            IEnumerable<XElement> actFileList = a.XMLData.XPathSelectElements("/ACT/Files/File");
            // A count of zero triggers the fallback. A document has one root, so this path yields
            // at most one file.
            if (actFileList.Count() == 0)
            {
                actFileList = a.XMLData.XPathSelectElements("/ACT"); // compatibilidad con archivos que tienen la raiz con los datos directos del archivo
            }

            if (a.ActTypeID == 134)
            {
                // Only the first selected element is passed, and GetInformeLaboratorio uses
                // absolute paths, so it reads from that element's whole document.
                return GetInformeLaboratorio(actFileList.First(), citaId);
            }

            return actFileList.Select(x => XMLToFiles(x, citaId)).ToList();
        }

        private static List<Files> GetInformeLaboratorio(XElement xmlFile, int citaId)
        {
            // An absolute XPath starts at the document root, not at xmlFile. First() throws if the
            // data or contentType element is missing. Every '=' character is removed from the
            // value.
            string reportText = xmlFile.XPathSelectElements("/ACT/DiagnosticReport/presentedForm/data").First().Attribute("value").Value.Replace("=", "");
            string contentType = xmlFile.XPathSelectElements("/ACT/DiagnosticReport/presentedForm/contentType").First().Attribute("value").Value;

            return new List<Files>()
            {
                new Files()
                {
                    ID = 0,
                    Data = reportText,
                    citaID = citaId,
                    FileName = "Informe de laboratorio",
                    FileDesc = "Informe de laboratorio",
                    ContentType = contentType
                }
            };
        }


        private static Files XMLToFiles(XElement xmlFile, int citaId)
        {
            // The DBID element must exist. Text that does not parse leaves fileId at 0, which
            // skips the database read and leaves Data null.
            int.TryParse(xmlFile.Element("DBID").Value, out int fileId);
            string fileBase64Data = null;

            if (fileId > 0)
            {
                // Opens its own DBContext for each file instead of using the caller's, and
                // disposes it after the read. A missing row or null BinaryData also gives null
                // Data.
                using (DBContext dBContext = new DBContext())
                {
                    WebfeelRepository repository = new WebfeelRepository(dBContext);
                    var binaryData = repository.TblFiles.GetFileData(fileId)?.BinaryData;
                    fileBase64Data = binaryData != null ? Convert.ToBase64String(binaryData) : null;
                }
            }

            return new Files()
            {
                ID = fileId,
                citaID = citaId,

                FileName = xmlFile.Element("FileName")?.Value,
                FileDesc = xmlFile.Element("FileDesc")?.Value,
                ContentType = xmlFile.Element("ContentType")?.Value,
                Data = fileBase64Data,
                NroMatricula = xmlFile.Element("NroMatricula")?.Value,
                TipoMatricula = xmlFile.Element("TipoMatricula")?.Value,
                TipoArchivo = xmlFile.Element("TipoArchivo")?.Value != null ? xmlFile.Element("TipoArchivo")?.Value : null,
                TipoArchivoId = xmlFile.Element("TipoArchivoId")?.Value != null ? xmlFile.Element("TipoArchivoId")?.Value : null
            };
        }
    }
}
