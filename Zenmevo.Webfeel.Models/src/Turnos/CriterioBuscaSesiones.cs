using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class CriterioBuscaSesiones
    {
        /// <summary>
        /// TraerDatos is a public field, not a property. Serializers and binders that only handle
        /// properties will skip it.
        /// </summary>
        public TraerDatosSesiones TraerDatos;
        /// <summary>
        /// target start date
        /// </summary>
        public DateTime? Desde { get; set; }

        /// <summary>
        /// target end date
        /// </summary>
        public DateTime? Hasta { get; set; }

        /// <summary>
        /// Indica si se van a seleccionar sesiones vigentes
        /// o todas las disponibles
        /// </summary>
        public bool SoloActivas { get; set; }

        /// <summary>
        /// Día de la semana; Lunes = 1...
        /// </summary>
        public int DiaSemana { get; set; }

        /// <summary>
        /// Identificador del APU
        /// </summary>
        public int? AgendableID { get; set; }
        public int? EspecialidadID { get; set; }
        public int? SedeID { get; set; }
        public List<string> Empresas { get; set; }
        public int? PacienteID { get; set; }
        public IEnumerable<int> Pacientes { get; set; }
        public int? IdSesion { get; set; }
        public int? ActTypeIDDatosPersonales { get; set; }
        public DateTime? FechaCita { get; set; }
    }
}
