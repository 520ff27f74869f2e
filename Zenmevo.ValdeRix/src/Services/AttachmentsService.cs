/*
 * Stores uploaded files and records them as one attachment act linked to a parent act. Upload
 * inserts or updates each file row and builds the act's XML listing of the files. It then copies
 * the given participations onto the act. Finally it has ActService insert the act and create a
 * ComponentOf relation from the parent to the new act, then commits on the shared context.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenmevo.ValdeRix.Services
{
    public class AttachmentsService : ServiceWithDbContext
    {
        private readonly HashSet<string> EstadosAptosCheckin = new HashSet<string> { CitaEstados.Asignado, CitaEstados.Preconfirmado, CitaEstados.Reservado };
        public AttachmentsService(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Every file, the act and the relation go through the same context that was passed to the
        /// constructor.
        /// </summary>
        public void Upload(string parentActID, List<Files> attachments, List<ParticipationDTO> participations)
        {
            WebfeelRepository repo = new WebfeelRepository(_dbContext);
            ActService actService = new ActService(_dbContext);

            var act = Act.NewAct();

            XElement xml_files = new XElement("Files");
            int i = 0;
            foreach (var attachmentDTO in attachments)
            {
                Files file = new Files()
                {
                    ID = attachmentDTO.ID,
                    FileName = attachmentDTO.FileName,
                    BinaryData = attachmentDTO.BinaryData,
                    ContentType = attachmentDTO.ContentType
                };

                // Files without an ID are inserted and the new database ID is written back to the
                // caller's DTO; files with an ID are updated in place.
                if (!attachmentDTO.ID.HasValue)
                {
                    int fileDBID = repo.TblFiles.InsertFile(file);
                    attachmentDTO.ID = fileDBID;
                }
                else
                {
                    repo.TblFiles.UpdateFile(file);
                }

                var xml_file = new XElement("File");

                // Extension is the last four characters, for example "scan.pdf" gives ".pdf" and
                // "photo.jpeg" gives "jpeg"; a name shorter than four characters makes Substring
                // throw. FileDesc counts from zero, so the first file is "Documento 0".
                xml_file.Add(
                    new XElement("FileName", attachmentDTO.FileName),
                    new XElement("Extension", attachmentDTO.FileName.Substring(attachmentDTO.FileName.Length - 4, 4)),
                    new XElement("ContentType", attachmentDTO.ContentType),
                    new XElement("URL"),
                    new XElement("DBID", attachmentDTO.ID),
                    new XElement("FileCategory", 1),
                    new XElement("FileDesc", $"Documento {i}")
                    );
                xml_files.Add(xml_file);
                i++;
            }


            var xml_data = new XElement("ACT");
            xml_data.Add(xml_files);
            var xml = new XDocument(xml_data);

            // The act's start date is its creation time, as set by Act.NewAct.
            act.ActDateFrom = act.CreationDT;

            // The ATTACHMENTS type together with File.xsd marks the act as a file attachment.
            act.XSDPath = "File.xsd";
            act.XMLData = xml;
            // The ATTACHMENTS type with File.xsd marks this act as a file attachment.
            act.ActTypeID = (int)ActTypes.ATTACHMENTS;
            act.ActMood = Act.ActMoodType.Fact;

            act.Participation = new List<Participation>();
            // Each participation is copied with the parent's act ID. ExternalAct is set inside the
            // loop, so with no participations it keeps the value from NewAct.
            foreach (var partDTO in participations)
            {
                var part = new Participation();
                part.ActID = parentActID;
                part.EntRoleID = partDTO.EntRoleID;
                part.ParticipationType = partDTO.ParticipationType;
                act.Participation.Add(part);

                act.ExternalAct = false;
            }


            // Insert opens and commits its own transaction. The relation from parent to attachment
            // is added after it, and the final commit on the shared context follows.
            actService.Insert(act);
            actService.CreateRelation(parentActID, act.ActID, (int)Act.Relationships.ComponentOf, "N");

            _dbContext.CommitTransaction();
        }
    }
}
