/*
 * Models a candidate professional in the Candidato role: gender, document, phones and
 * registrations as value-description pairs, accredited specialties, group and prepaid flags,
 * offices and a referee. Supporting types below are plain holders; Prepaga pairs a boolean with a
 * description and is reused for ColegioAgrupacion.
 */
using Zenmevo.Webfeel.Models.Entities;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    using System;

    // Candidatos.cs
    public class Candidato : PersonRole
    {
        public Candidato() 
            : base(Enums.Roles.Candidato)
        {
            
        }

        public string Genero { get; set; }
        public GenericIdentifier Documento { get; set; }
        public List<Generic> Telefonos { get; set; }
        public string Email { get; set; }
        public List<Generic> Matriculas { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime FechaTitulo { get; set; }
        /// <summary>
        /// Collection properties have no initializer and stay null until assigned.
        /// </summary>
        public List<EspAcreditada> EspecialidadesAcreditadas { get; set; }
        public Prepaga ColegioAgrupacion { get; set; }
        public Prepaga Prepaga { get; set; }
        public string ActID { get; set; }
        public string SSS { get; set; }
        public DateTime FechaResidencia { get; set; }
        public List<Consultorio> Consultorio { get; set; }
        public Referente Referente { get; set; }
    }

    public class EspAcreditada
    {
        public string Entidad { get; set; }
        public DateTime FechaAcreditacion { get; set; }
        public Esp Especialidad { get; set; }
    }

    public class Esp
    {
        public string EntRoleID { get; set; }
        public string Description { get; set; }
    }

    public class Prepaga
    {
        public bool Value { get; set; }
        public string Description { get; set; }
    }

    public class Generic
    {
        public string Value { get; set; }
        public string Description { get; set; }
    }

    public class Referente
    {

        public string Nombre { get; set; }
        public string Telefono { get; set; }
    }

    /// <summary>
    /// Extends Domicilio with office-specific fields, including its own string Domicilio for the
    /// street.
    /// </summary>
    public class Consultorio : Domicilio
    {
        public bool Particular { get; set; }
        public string Domicilio { get; set; }
        public string DomicilioNumero { get; set; }
        public string DomicilioPiso { get; set; }
        public string DomicilioDepartamento { get; set; }
        public string Barrio { get; set; }
    }
}
