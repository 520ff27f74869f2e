using System;
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models.Persons
{
    /// <summary>
    /// Datos mínimos de una persona
    /// </summary>
    public abstract class Person
    {
        /// <summary>
        /// Módel domain id. Not nillable
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Corporate id. Not nillable
        /// </summary>
        public string UID { get; set; }
        /// <summary>
        /// Apellidos
        /// </summary>
        public string Surnames { get; set; }
        /// <summary>
        /// Nombres
        /// </summary>
        public string Names { get; set; }

        /// <summary>
        /// Uppercased surnames then names, trimmed, e.g. "Pérez" and "Ana" give "PÉREZ ANA"; with
        /// one part null only the other is left, and with both null the result is empty.
        /// </summary>
        public string FullName => (Surnames?.ToUpperInvariant() + " " + Names?.ToUpperInvariant()).Trim();

        /// <summary>
        /// Fecha de nacimiento. Nillable
        /// </summary>
        public DateTime? DOB { get; set; }
        /// <summary>
        /// Género
        /// </summary>
        public string Gender { get; set; }
        /// <summary>
        /// Identificadores tributarios, registrales, etc
        /// </summary>
        public IEnumerable<GenericIdentifier> Identifiers { get; set; }
        /// <summary>
        /// ToPatient sets this to null rather than an empty list when the source has no contacts.
        /// </summary>
        public IEnumerable<Contact> Contacts { get; set; }
    }
}
