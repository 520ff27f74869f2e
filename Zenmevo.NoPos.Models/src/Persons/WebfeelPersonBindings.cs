/*
 * Extension methods that convert people between Webfeel models and the NoPos Person types, in both
 * directions. Each one returns null for a null source and otherwise copies the shared identity
 * fields, mapping EntRoleID to ID and EntityID to UID. Conversions toward Webfeel need a non-null
 * birth date, so a missing DOB becomes DateTime.Now, and a round trip does not bring the null
 * back. Patient conversions also rebuild identifier lists and switch between separate email and
 * phone fields and a list of typed contacts.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.NoPos.Models.Entities;
using Zenmevo.NoPos.Models.Operation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.NoPos.Models.Persons
{
    public static class WebfeelPersonBindings
    {
        /// <summary>
        /// Fills only the Person fields; Registration, Address and MedicalSpecialities are left
        /// null.
        /// </summary>
        public static Practitioner ToPractitioner(this Agendable agendable)
        {
            if (agendable == null) return null;
            return new Practitioner
            {
                ID = agendable.EntRoleID,
                UID = agendable.EntityID,
                Surnames = agendable.SurNames,
                Names = agendable.Names,
                DOB = agendable.DOB,
                Gender = agendable.Sexo,
            };
        }

        /// <summary>
        /// Same field mapping as the Agendable overload, applied to a Profesional.
        /// </summary>
        public static Practitioner ToPractitioner(this Profesional profesional)
        {
            if (profesional == null) return null;
            return new Practitioner
            {
                ID = profesional.EntRoleID,
                UID = profesional.EntityID,
                Surnames = profesional.SurNames,
                Names = profesional.Names,
                DOB = profesional.DOB,
                Gender = profesional.Sexo,
            };
        }

        /// <summary>
        /// Inverse of ToPractitioner(Profesional). An unset DOB becomes the current local time, so
        /// going from Practitioner to Profesional and back yields a DOB that was never entered.
        /// </summary>
        public static Profesional ToProfesional(this Practitioner practitioner)
        {
            if (practitioner == null) return null;
            return new Profesional
            {
                EntRoleID = practitioner.ID,
                EntityID = practitioner.UID,
                SurNames = practitioner.Surnames,
                Names = practitioner.Names,
                DOB = practitioner.DOB ?? DateTime.Now,
                Sexo = practitioner.Gender,
            };
        }

        /// <summary>
        /// Besides the Person fields, maps MobilePhone to Celular; a null IsActive becomes false
        /// and a null DOB becomes DateTime.Now.
        /// </summary>
        public static UsuarioWeb ToUsuario(this User user)
        {
            if (user == null) return null;
            return new UsuarioWeb
            {
                EntRoleID = user.ID,
                EntityID = user.UID,
                SurNames = user.Surnames,
                Names = user.Names,
                DOB = user.DOB ?? DateTime.Now,
                Sexo = user.Gender,

                Alias = user.Alias,
                Email = user.Email,
                Celular = user.MobilePhone,
                Activo = user.IsActive.GetValueOrDefault(),
            };
        }

        /// <summary>
        /// Inverse of ToUsuario; IsActive always comes back set, so a null flag that went through
        /// ToUsuario returns as false.
        /// </summary>
        public static User ToUser(this UsuarioWeb usuario)
        {
            if (usuario == null) return null;
            return new User
            {
                ID = usuario.EntRoleID,
                UID = usuario.EntityID,
                Surnames = usuario.SurNames,
                Names = usuario.Names,
                DOB = usuario.DOB,
                Gender = usuario.Sexo,

                Alias = usuario.Alias,
                Email = usuario.Email,
                MobilePhone = usuario.Celular,
                IsActive = usuario.Activo,
            };
        }


        /// <summary>
        /// Builds identifiers and contacts first, then the patient. Identifiers is always a list,
        /// possibly empty, while Contacts is null when the source has no email or phone.
        /// </summary>
        public static Patient ToPatient(this Paciente paciente)
        {
            if (paciente == null) return null;

            var identifiers = new List<GenericIdentifier>();
            // Each Webfeel document becomes one identifier with the same Type and Value, in source
            // order.
            foreach (var documento in paciente.Documentos)
            {
                identifiers.Add(new GenericIdentifier
                {
                    Type = documento.Type,
                    Value = documento.Value,
                });
            }

            var contacts = new List<Contact>();
            // Only null is skipped, so an empty string still yields a contact; the order is always
            // email, mobile, then landline.
            if (paciente.Email != null)
            {
                contacts.Add(new Contact
                {
                    Type = ContactType.EMAIL,
                    Value = paciente.Email
                });
            }
            if (paciente.TelefonoCelular != null)
            {
                contacts.Add(new Contact
                {
                    Type = ContactType.MOBILE,
                    Value = paciente.TelefonoCelular
                });
            }
            if (paciente.TelefonoParticular != null)
            {
                contacts.Add(new Contact
                {
                    Type = ContactType.LANDLINE,
                    Value = paciente.TelefonoParticular
                });
            }

            // Coverages is a deferred LINQ query over paciente.Coberturas, so ToPatientCoverage
            // runs again on every enumeration and sees later changes to that collection.
            var patientBase = new Patient
            {
                ID = paciente.EntRoleID,
                UID = paciente.EntityID,
                Surnames = paciente.SurNames,
                Names = paciente.Names,
                DOB = paciente.DOB,
                Gender = paciente.Sexo,

                Identifiers = identifiers,
                Contacts = contacts.Count > 0 ? contacts : null,
                Coverages = paciente.Coberturas.Select(c => c.ToPatientCoverage()),
            };

            return patientBase;
        }

        // NP a WF
        public static Paciente ToPaciente(this Patient patient)
        {
            // Reverse of ToPatient. Each ContactType may occur at most once in Contacts, because
            // SingleOrDefault throws InvalidOperationException on duplicates. A null Contacts
            // leaves all three fields null, and Coberturas is built at once with ToList, unlike
            // the deferred Coverages in ToPatient.
            if (patient == null) return null;

            // Identifiers are copied one by one into the Webfeel identifier type, keeping their
            // order.
            var documentos = new List<Webfeel.Models.GenericIdentifier>();
            foreach (var doc in patient.Identifiers)
            {
                documentos.Add(new Webfeel.Models.GenericIdentifier
                {
                    Type = doc.Type,
                    Value = doc.Value,
                });
            }

            // Built with the Paciente role as the constructor argument.
            var patientBase = new Paciente(Webfeel.Models.Enums.Roles.Paciente)
            {
                EntRoleID = patient.ID,
                EntityID = patient.UID,
                SurNames = patient.Surnames,
                Names = patient.Names,
                DOB = patient.DOB ?? DateTime.Now,
                Sexo = patient.Gender,
                Documentos = documentos,

                Email = patient.Contacts?.SingleOrDefault(c => c.Type == ContactType.EMAIL)?.Value,
                TelefonoCelular = patient.Contacts?.SingleOrDefault(c => c.Type == ContactType.MOBILE)?.Value,
                TelefonoParticular = patient.Contacts?.SingleOrDefault(c => c.Type == ContactType.LANDLINE)?.Value,
                Coberturas = patient.Coverages.Select(c => c.ToCoberturaPaciente()).ToList()
            };

            return patientBase;
        }

    }
}
