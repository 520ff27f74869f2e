using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Fields shared by eligibility and authorization requests; the conversions copy them field by
    /// field, so a new field must be added to each mapping.
    /// </summary>
    public abstract class BaseRequest
    {
        /// <summary>
        /// Indicador de Ambiente del Servicio (TEST=Testing,PRODUCCION,CAPACITACION)
        /// </summary>
        public string TestOProdu { get; set; }

        /// <summary>
        /// Clave primaria de la solicitud en el sistema de origen. Valor numérico interno
        /// </summary>
        public int RequestID { get; set; }

        /// <summary>
        /// Identificador único de la solicitud en el sistema de origen.
        /// </summary>
        public string RequestUID { get; set; }

        /// <summary>
        /// Código profesional de usuario del sistema de origen (en apariencia es similar al Código de Agente)
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// Código de Agente del Prestador que realiza solicitud (usuario del sistema de origen).
        /// </summary>
        /// <remarks>idcontacto</remarks>
        public int ProviderID { get; set; }

        /// <summary>
        /// ID interno del paciente objeto de la solicitud.
        /// </summary>
        public int PatientID { get; set; }

        /// <summary>
        /// Fecha y hora de envío de la solicitud.
        /// </summary>
        public DateTime RequestStartTime { get; set; }

        /// <summary>
        /// Código de Obra social del paciente.
        /// </summary>
        public int HealthCoverageID { get; set; }

        /// <summary>
        /// Código de Obra social del paciente.
        /// </summary>
        public int? HealthCoverageIVAID { get; set; }

        /// <summary>
        /// Código del Plan de Obra Social en caso que la cobertura posea varios planes
        /// </summary>
        public int HealthPlanID { get; set; }

        /// <summary>
        /// Número de afiliado del paciente en la obra social que calificará la solicitud.
        /// </summary>
        public string AffiliateNumber { get; set; }

        /// <summary>
        /// Observaciones adicionales a la solicitud.
        /// </summary>
        public string Observations { get; set; }

        /// <summary>
        /// Sent to the back office as MedicalPractices by the authorization conversion; the reverse
        /// conversion leaves it unset.
        /// </summary>
        public List<CitaPrestacion> Prestaciones { get; set; }

        /// <summary>
        /// No conversion here sets or reads this.
        /// </summary>
        public AuthorizationResponse Response { get; set; }
    }
}
