using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    public class Profesional : PersonRole, IEquatable<Profesional>
    {
        public Profesional() : base(Roles.Profesional)
        {
        }

        /// <summary>
        /// Esto es un error. Menos mal que ahora no se sabe más. Ahora se deben identificar como un atributo del campo PersonRole.ExternalIDs
        /// como se especifican. Segun el estándar, se apunta a "LP_MAT_PROV" o "LP_MAT_NCNL" según corresponda
        /// En la constante MATRICULA_BUILD_CLAVE de MigracionProfesionales hay un template en el que se intenta hacer una forma más o menos
        /// flexible de construir los EntityRoleExternalId
        /// Sí. Ahora hay que saber que estamos usando la combinación nacional y provincial para fines de Argentina(LP_MAT_NCNL;LP_MAT_PROV)
        /// Antes era al revés PROV;MAT_NCNL
        /// </summary>
        public string MatriculaTipo { get; set; } // "Nacional;Prov"
        public string MatriculaNro { get; set; } // Actualmente la matricula_nro NAC;PROV. Luego se identificará cada uno en un objeto que entgrege la API
        public string DNI { get; set; }
        public string CodProfesionalSisa { get; set; }
        public string IdProfesionalEges { get; set; }
        public string MatriculaNacionalAuxiliar { get; set; }
        public string MatriculaProvincialAuxiliar { get; set; }
        public string EstadoRegistro { get; set; }
        public DateTime? FechaSolicitud { get; set; }
        public DateTime? FechaAprobacion { get; set; }

        /// <summary>
        /// This throws on null. The registration type is fixed to "1;2", and the number is
        /// national;provincial, so 123 and 456 give "123;456". A missing number leaves an empty
        /// side, for example "123;".
        /// </summary>
        public static Profesional NewFromAgendable(Agendable agendable)
        {
            if (agendable == null)
                throw new ArgumentNullException(nameof(agendable));
            return new Profesional
            {
                EntityID = agendable.EntityID,
                EntRoleID = agendable.EntRoleID,
                SurNames = agendable.SurNames,
                Names = agendable.Names,
                Sexo = agendable.Sexo,
                DOB = agendable.DOB,
                DateFrom = agendable.DateFrom,
                DateTo = agendable.DateTo,
                MatriculaTipo = "1;2",
                MatriculaNro = $"{agendable.MatriculaNacionalNro};{agendable.MatriculaProvincialNro}",
                ExtraInfo = agendable.ExtraInfo
            };
        }

        public override bool Equals(object obj) => Equals(obj as Profesional);

        /// <summary>
        /// Equal only when the base identity matches and the registration type and number strings
        /// match exactly. The auxiliary registrations, DNI and the other fields are ignored.
        /// </summary>
        public bool Equals(Profesional other)
        {
            return other != null &&
                   base.Equals(other) &&
                   MatriculaTipo == other.MatriculaTipo &&
                   MatriculaNro == other.MatriculaNro;
        }

        public override int GetHashCode()
        {
            var hashCode = -150172617;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(MatriculaTipo);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(MatriculaNro);
            return hashCode;
        }
    }
}
