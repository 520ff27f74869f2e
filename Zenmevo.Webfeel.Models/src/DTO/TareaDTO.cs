/*
 * Turns raw task rows into display rows for a pending-task list. GetTareasPendientes maps each
 * TareaDTO through GetTareaPendiente. That method copies the identity fields, formats dates as
 * yyyy/MM/dd, picks the responsible person's name or role, and reads the due date, group and
 * description from the row's XMLData, falling back to the act dates.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Zenmevo.Webfeel.Models.DTO
{
    public class TareaDTO : ActDTO
    {
        public string EntRoleID { get; set; }

        public string ParticipationType { get; set; }

        public string ActConsolidatedXML { get; set; }

        public string ActDateFrom { get; set; }

        public string ActDateTo { get; set; }

        public string ActMood { get; set; }

        public string XMLData { get; set; }

        public string XSDPath { get; set; }

        public string surnames { get; set; }

        public string names { get; set; }

        public string fullname { get; set; }

        public DateTime dob { get; set; }

        public string EntityID { get; set; }

        public string PatientERID { get; set; }

        public string CaseManager { get; set; }

        public string Responsable_Tarea_Nombre { get; set; }

        public string Responsable_Tarea_Rol { get; set; }

       
        /// <summary>
        /// dtoList must be non-null; the result keeps the same order, one row for each input.
        /// </summary>
        public static List<TareaPendienteDTO> GetTareasPendientes(List<TareaDTO> dtoList)
        {
            List<TareaPendienteDTO> tareasList = new List<TareaPendienteDTO>();
            dtoList.ForEach(dto => tareasList.Add(GetTareaPendiente(dto)));

            return tareasList;
        }


        public static TareaPendienteDTO GetTareaPendiente(TareaDTO dto)
        {
            TareaPendienteDTO tarea = new TareaPendienteDTO();
            tarea.ActID = dto.ActID;
            tarea.EntityID = dto.EntityID;
            tarea.ActTypeID = dto.ActTypeID.ToString();
            // fullname must be non-null, because Trim throws on null.
            tarea.Paciente = dto.fullname.Trim();
            tarea.FechaNac = dto.dob.ToString("yyyy/MM/dd");
            var person = new Entities.Person();
            person.DOB = dto.dob;
            // The age comes from Person.Edad, read from a temporary Person that has only DOB set.
            tarea.Edad = person.Edad;

            // A null or empty name falls back to the role text.
            if (dto.Responsable_Tarea_Nombre != null && dto.Responsable_Tarea_Nombre != string.Empty)
                tarea.Responsable = dto.Responsable_Tarea_Nombre;
            else
                tarea.Responsable = dto.Responsable_Tarea_Rol;

            XmlDocument xmlDoc = new XmlDocument();
            // A null XmlResolver stops the parser from resolving external resources such as DTDs.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(dto.XMLData);
            // The due date is VtoSolicitud when that node exists, else ActDateFrom. Dias counts
            // whole days from today, so a due date two days ahead at 18:00 gives 2, because Days
            // drops the hours, and yesterday gives -1. Both strings are parsed with the current
            // culture.
            if (xmlDoc.SelectSingleNode("//VtoSolicitud") != null)
            {
                tarea.Dias = Convert.ToDateTime(xmlDoc.SelectSingleNode("//VtoSolicitud").InnerText).Subtract(DateTime.Today).Days;
                tarea.Vencimiento = Convert.ToDateTime(xmlDoc.SelectSingleNode("//VtoSolicitud").InnerText).ToString("yyyy/MM/dd");
            }
            else
            {
                tarea.Dias = Convert.ToDateTime(dto.ActDateFrom).Subtract(DateTime.Today).Days;
                tarea.Vencimiento = Convert.ToDateTime(dto.ActDateFrom).ToString("yyyy/MM/dd");
            }
            // A null or empty ActDateTo shows the text Pendiente in place of an end date.
            if (dto.ActDateTo != "" && dto.ActDateTo != null)
            {
                tarea.FechaFin =  Convert.ToDateTime(dto.ActDateTo).ToString("yyyy/MM/dd");
            }
            else
            {
                tarea.FechaFin = "Pendiente";
            }
            // Descripcion is built in order: ResumenLlamado first, which TareaProgramada valueText
            // replaces when present (that value also sets Grupo), and then TareaProg_Descripcion
            // is added after a space. With only TareaProg_Descripcion present, the result begins
            // with a space.
            if (xmlDoc.SelectSingleNode("//ResumenLlamado") != null)
            {
                tarea.Descripcion = xmlDoc.SelectSingleNode("//ResumenLlamado").InnerText;
            }
            if (xmlDoc.SelectSingleNode("//TareaProgramada/@valueText") != null)
            {
                tarea.Descripcion = xmlDoc.SelectSingleNode("//TareaProgramada/@valueText").InnerText;
                tarea.Grupo = xmlDoc.SelectSingleNode("//TareaProgramada/@valueText").InnerText;
            }
            if (xmlDoc.SelectSingleNode("//TareaProg_Descripcion") != null)
            {
                tarea.Descripcion = tarea.Descripcion+" "+xmlDoc.SelectSingleNode("//TareaProg_Descripcion").InnerText;
            }
            return tarea;
        }
    }
}
