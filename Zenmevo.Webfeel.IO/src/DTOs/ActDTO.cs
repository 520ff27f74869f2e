/*
 * Holds one flat row describing an act together with its patient and responsible party, and turns
 * such rows into TareaPendienteDTO summaries for a pending-task list. GetTareasPendientes maps a
 * list one element at a time through GetTareaPendiente. GetTareaPendiente copies the ids, formats
 * the birth date and age, and picks a responsible name or role. It then parses the XMLData payload
 * to derive the due date, days remaining, end date and description. Every date it writes is
 * formatted as yyyy/MM/dd.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.IO.DTOs
{
    public class ActDTO
    {
        public String EntRoleID { get; set; }
        public String ParticipationType { get; set; }
        public String ActID { get; set; }
        public String ActConsolidatedXML { get; set; }
        public String ActTypeID { get; set; }
        public String ActDateFrom { get; set; }
        public String ActDateTo { get; set; }
        public String ActMood { get; set; }
        public String XMLData { get; set; }
        public String XSDPath { get; set; }
        public String surnames { get; set; }
        public String names { get; set; }
        public String fullname { get; set; }
        public DateTime dob { get; set; }
        public String EntityID { get; set; }
        public String PatientERID { get; set; }
        public String CaseManager { get; set; }
        public String Responsable_Tarea_Nombre { get; set; }
        public String Responsable_Tarea_Rol { get; set; }

        public static List<TareaPendienteDTO> GetTareasPendientes(List<ActDTO> dtoList)
        {
            var tareasList = new List<TareaPendienteDTO>();
            // Produces one summary per input row in the same order; a null element makes
            // GetTareaPendiente throw on its first field access.
            dtoList.ForEach(dto => tareasList.Add(GetTareaPendiente(dto)));
            return tareasList;
        }

        public static TareaPendienteDTO GetTareaPendiente(ActDTO dto)
        {
            var tareaPendienteDTO = new TareaPendienteDTO();
            
            tareaPendienteDTO.ActID = dto.ActID;
            tareaPendienteDTO.EntityID = dto.EntityID;
            tareaPendienteDTO.ActTypeID = dto.ActTypeID;

            // fullname must not be null, or Trim throws.
            tareaPendienteDTO.Paciente = dto.fullname.Trim();
            tareaPendienteDTO.FechaNac = dto.dob.ToString("yyyy/MM/dd");
            // A temporary Person is built only so its Edad can compute the age from the birth
            // date.
            var person = new Person();
            person.DOB = dto.dob;
            tareaPendienteDTO.Edad = person.Edad;

            // The name is preferred; a null or empty name falls back to the role, which may itself
            // be null.
            if (dto.Responsable_Tarea_Nombre != null && dto.Responsable_Tarea_Nombre != string.Empty)
            {
                tareaPendienteDTO.Responsable = dto.Responsable_Tarea_Nombre;
            }
            else
            {
                tareaPendienteDTO.Responsable = dto.Responsable_Tarea_Rol;
            }
            var xmldoc= new XmlDocument();
            // With no resolver, LoadXml does not fetch external resources referenced by the
            // payload.
            xmldoc.XmlResolver = null;
            // XMLData must be well-formed XML; a null or malformed payload throws here.
            xmldoc.LoadXml(dto.XMLData);
            // The first VtoSolicitud element anywhere in the payload overrides ActDateFrom as the
            // due date.
            if (xmldoc.SelectSingleNode("//VtoSolicitud") != null)
            {
                // Days counts whole days from today, truncated toward zero: a due date 3 days and
                // 12 hours ahead gives 3, and a past date gives a negative value.
                tareaPendienteDTO.Dias = Convert.ToDateTime(xmldoc.SelectSingleNode("//VtoSolicitud").InnerText).Subtract(DateTime.Today).Days;
                tareaPendienteDTO.Vencimiento = Convert.ToDateTime(xmldoc.SelectSingleNode("//VtoSolicitud").InnerText).ToString("yyyy/MM/dd");
            }
                
            else
            {
                tareaPendienteDTO.Dias = Convert.ToDateTime(dto.ActDateFrom).Subtract(DateTime.Today).Days;
                tareaPendienteDTO.Vencimiento = Convert.ToDateTime(dto.ActDateFrom).ToString("yyyy/MM/dd");
            }
            // A null or empty end date is shown as the text Pendiente instead of a date.
            if (dto.ActDateTo != "" && dto.ActDateTo != null)
            {
                tareaPendienteDTO.FechaFin = Convert.ToDateTime(dto.ActDateTo).ToString("yyyy/MM/dd");
            }
            else
            {
                tareaPendienteDTO.FechaFin = "Pendiente";
            }


            // Description precedence: ResumenLlamado is set first, TareaProgramada's valueText
            // replaces it, and TareaProg_Descripcion is appended after a space.
            if (xmldoc.SelectSingleNode("//ResumenLlamado") != null)
            {
                tareaPendienteDTO.Descripcion = xmldoc.SelectSingleNode("//ResumenLlamado").InnerText;
            }

            if (xmldoc.SelectSingleNode("//TareaProgramada/@valueText") != null)
            {
                tareaPendienteDTO.Descripcion = xmldoc.SelectSingleNode("//TareaProgramada/@valueText").InnerText;
                tareaPendienteDTO.Grupo = xmldoc.SelectSingleNode("//TareaProgramada/@valueText").InnerText;
            }
            if (xmldoc.SelectSingleNode("//TareaProg_Descripcion") != null)
            {
                // If only TareaProg_Descripcion exists, Descripcion is still null and
                // concatenation treats it as empty, so text X becomes " X" with a leading space.
                tareaPendienteDTO.Descripcion = tareaPendienteDTO.Descripcion + " " + xmldoc.SelectSingleNode("//TareaProg_Descripcion").InnerText;
            }

            return tareaPendienteDTO;
        }
    }
}
