/*
 * Flat rule record with non-nullable integer Id, Sede, Departamento and Fila fields and an
 * EReglaTipo, which defaults to that enum's zero value. It also carries optional nullable date and
 * integer fields, Clasificacion and Valor strings, and who last updated it and when. Every
 * property is settable.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class ReglasTotem
    {
        public int Id { get; set; }
        public int Sede { get; set; }
        public int Departamento { get; set; }
        public int Fila { get; set; }

        public EReglaTipo Tipo { get; set; }

        public string RecepcionDescrip { get; set; }

        public string Descripcion { get; set; }

        public DateTime? Desde { get; set; }

        public DateTime? Hasta { get; set; }

        /// <summary>
        /// These nullable integers are null when unset, which is distinct from 0, so readers must
        /// test HasValue before using the value.
        /// </summary>
        public int? Cobertura { get; set; }

        public int? Plan { get; set; }

        public int? Especialidad { get; set; }

        public int? Edad { get; set; }

        public int? DiaSemana { get; set; }

        public string Clasificacion { get; set; }

        public int? Profesional { get; set; }

        public int? Agenda { get; set; }

        public string Valor { get; set; }

        public string UpdatedBy { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }
}
