/*
 * Turns stored person-role rows into role-specific model objects and back, and builds the
 * consolidated XML saved with a role. ConvertToRole picks a mapper from the numeric RoleID.
 * ToPersonRole flattens any IPersonRole into a plain PersonRole entity. GetXML chooses an XML
 * generator from the object's runtime type and hashes the Clave of user roles on the way, and
 * GenerateXML stores that XML on the role itself. All conversion members are static, and the
 * constructor only hands the context to the base class.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Services
{
    public class PersonRoleService : ServiceWithDbContext
    {
        public PersonRoleService(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Dispatches on RoleID cast to the Roles enum. Entidad and any role not listed return the
        /// same PersonRole unchanged, so callers get either a mapped object or the input itself. A
        /// null input yields null.
        /// </summary>
        public static Models.Entities.IPersonRole ConvertToRole(Models.Entities.PersonRole personRole)
        {
            if (personRole == null)
            {
                return null;
            }

            switch ((Models.Enums.Roles)personRole.RoleID)
            {
                case Models.Enums.Roles.Entidad:
                    return personRole;

                //paciente temporario
                case Models.Enums.Roles.PacienteTemporario:
                case Models.Enums.Roles.GoldenPatient:
                    return AppConfig.Mappers.Paciente(personRole);

                //agendable
                case Models.Enums.Roles.Agendable:
                case Models.Enums.Roles.PersonalSalud:
                    return AppConfig.Mappers.Agendable(personRole, true);

                //agendable quirofano
                case Models.Enums.Roles.AgendableQx:
                    return AppConfig.Mappers.AgendableQx(personRole, true);                

                //profesional base de salud
                case Models.Enums.Roles.Profesional:
                    return AppConfig.Mappers.Profesional(personRole);                

                // usuario
                case Models.Enums.Roles.Usuario:
                    return AppConfig.Mappers.Usuario(personRole);

                // usuario web
                case Models.Enums.Roles.UsuarioWeb:
                    return AppConfig.Mappers.UsuarioWeb(personRole);

                // External web users go through the same UsuarioWeb mapper as ordinary web users.
                case Models.Enums.Roles.UsuarioWebExterno:
                    return AppConfig.Mappers.UsuarioWeb(personRole);

                // candidato
                case Models.Enums.Roles.Candidato:
                    return AppConfig.Mappers.Candidato(personRole);

                //defult IPersonRole object
                default:
                    return personRole;
            }
        }

        /// <summary>
        /// Keeps input order and gives one output per input. A null element becomes a null entry,
        /// because the single-item overload returns null for it. A null sequence returns null
        /// rather than an empty list.
        /// </summary>
        public static IEnumerable<Models.Entities.IPersonRole> ConvertToRole(IEnumerable<Models.Entities.PersonRole> personRoles)
        {
            if (personRoles == null)
            {
                return null;
            }

            var convertedPersonRles = new List<Models.Entities.IPersonRole>();

            foreach (var personRole in personRoles)
            {
                convertedPersonRles.Add(ConvertToRole(personRole));
            }

            return convertedPersonRles;
        }

        /// <summary>
        /// Copies only the shared identity, role and date fields plus Relations and ConsolidatedXml
        /// into a new PersonRole, so members specific to a subtype are dropped. A null argument
        /// throws NullReferenceException on the first property read.
        /// </summary>
        public static Models.Entities.PersonRole ToPersonRole(Models.Entities.IPersonRole personRole)
        {
            var entity = new Models.Entities.PersonRole
            {
                EntityID = personRole.EntityID,
                SurNames = personRole.SurNames,
                Names = personRole.Names,
                DOB = personRole.DOB,
                Sexo = personRole.Sexo,

                EntRoleID = personRole.EntRoleID,
                RoleID = personRole.RoleID,
                DateFrom = personRole.DateFrom,
                DateTo = personRole.DateTo,
                Relations = personRole.Relations,
                ConsolidatedXml = personRole.ConsolidatedXml
            };
            return entity;
        }

        public static void GenerateXML(Models.Entities.IPersonRole personRole)
        {
            // Overwrites ConsolidatedXml even when GetXML returns null for an unhandled type.
            personRole.ConsolidatedXml = GetXML(personRole);
        }

        public static string GetXML(Models.Entities.IPersonRole personRole)
        {
            string xml = null;
            // Type patterns are tested top to bottom and the first match wins, so an object that
            // also fits a later case never reaches it.
            switch (personRole)
            {
                case Models.PacienteTemporario pacienteTemporario:
                    xml = AppConfig.Mappers.PacienteTemporarioGenerateXML(pacienteTemporario);
                    break;
                case Models.Paciente paciente:
                    // Paciente objects that did not match the case above are not serialized here;
                    // they always throw.
                    throw new System.Exception("Los datos del paciente se guardan en un acto");
                case Models.Agendable agendable:
                    xml = AppConfig.Mappers.AgendableGenerateXML(agendable);
                    break;
                case Models.AgendableQx agendableQx:
                    xml = AppConfig.Mappers.AgendableQxGenerateXML(agendableQx);
                    break;
                case Models.AgendableEmergencias agendableEmergencias:
                    xml = AppConfig.Mappers.AgendableEmergenciasGenerateXML(agendableEmergencias);
                    break;
                case Models.Profesional profesional:
                    xml = AppConfig.Mappers.ProfesionalGenerateXML(profesional);
                    break;
                case Models.UsuarioWeb usuarioWeb:
                    // A fresh salted hash of Clave is written to HashedPassword before the XML is
                    // built, so each call changes the stored hash even when the password is the
                    // same. A null Clave makes HashPassword throw ArgumentNullException.
                    usuarioWeb.HashedPassword = SecurityService.HashPassword(usuarioWeb.Clave);
                    xml = AppConfig.Mappers.UsuarioWebGenerateXML(usuarioWeb);
                    break;
                case Models.Usuario usuario:
                    usuario.HashedPassword = SecurityService.HashPassword(usuario.Clave);
                    xml = AppConfig.Mappers.UsuarioGenerateXML(usuario);
                    break;
                // Any other type produces no XML, and the method returns null.
                default:
                    break;
            }

            return xml;
        }
    }
}
