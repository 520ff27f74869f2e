/*
 * Converts appointments between SGH TurnoSGH records and Webfeel Cita objects. Inbound, each SGH
 * code (branch, specialty, professional, insurer, plan) is resolved to a Webfeel entity through
 * external-ID searches scoped to the SGH empresa. An unmatched code simply leaves that part of the
 * Cita unset. Outbound, the patient is first created in SGH if it has no relation to the empresa.
 * Each Webfeel entity is then mapped back to its SGH external ID, and a BusinessException is
 * thrown when a required one is missing or not an integer. EstadoMW translates SGH attendance
 * codes into Webfeel state letters.
 */
using Dapper;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Utils;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zenmevo.ValdeRix;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class TurnoConverter
    {
        internal static Cita Convertir(TurnoSGH turnoSGH, IDbConnection webfeelConnection, IDbTransaction transaction = null, DBContext dbContext = null)
        {
            var turno = new Cita();

            // The SGH appointment id is kept as text so the Cita can be matched back to its SGH
            // row.
            turno.ExternalID = turnoSGH.id_turno.ToString();
            turno.Agenda = new Agenda();
            var sedeIO = new SedeIO(webfeelConnection, transaction);
            // The branch is assigned even when no match is found, leaving Agenda.Sede null.
            var sede = sedeIO
                .SearchByExternalID(turnoSGH.empsuc.ToString(), turnoSGH.EmpresaID)
                .FirstOrDefault();
            turno.Agenda.Sede = sede;
            // A caller-supplied DBContext is reused. Otherwise a new one is built over the same
            // connection and transaction.
            var mappers = new Mappers(dbContext ?? new DBContext(webfeelConnection, transaction));
            var especialidad = mappers.GetEspecialidadByExternalID(turnoSGH.codigo_especialidad.ToString(), turnoSGH.EmpresaID);
            // Only the IDs of the specialty are copied. With no match, Especialidades keeps
            // whatever default Agenda gives it.
            if (especialidad != null)
            {
                turno.Agenda.Especialidades =
                    new List<Especialidad> {
                        new Especialidad{
                        EntRoleID = especialidad.EntRoleID,
                        EntityID = especialidad.EntityID
                        }
                    };
            }
            var agendableIO = new AgendableIO(webfeelConnection, transaction);
            // The professional is found by matricula among agendables of this empresa.
            var agendable = agendableIO.SearchByExternalID(turnoSGH.matricula.ToString(), turnoSGH.EmpresaID).FirstOrDefault();
            if (agendable != null)
            {
                turno.Agenda.Agendables = new List<Agendable> {
                        new Agendable{
                        EntRoleID = agendable.EntRoleID,
                        EntityID = agendable.EntityID
                        }
                    };
            }


            // fecha is when the SGH state was recorded and fills the "real" date and time.
            // fecha_turno is the booked slot; for example, a slot at 09:30 gives Fecha at midnight
            // of that day and Hora 09:30:00.
            turno.FechaHora_Estado = turnoSGH.fecha;
            turno.Fecha_Real = turnoSGH.fecha.Date;
            turno.Hora_Real = turnoSGH.fecha.TimeOfDay;
            turno.Fecha = turnoSGH.fecha_turno.Date;
            turno.Hora = turnoSGH.fecha_turno.TimeOfDay;

            // Codes "U", "X", any unknown code and null all yield a null Estado.
            turno.Estado = EstadoMW(turnoSGH.ausencia_presencia);

            var coberturaIO = new CoberturaIO(webfeelConnection, transaction);
            var cobertura = coberturaIO.SearchByExternalID(turnoSGH.obra_social.ToString(), turnoSGH.EmpresaID).FirstOrDefault();

            // Prestaciones is set only when both insurer and plan resolve. A missing plan drops
            // the insurer as well.
            if (cobertura != null)
            {
                var planIO = new PlanIO(webfeelConnection, transaction);
                // Plans are searched here with Roles.SistemaExterno and the EntityRelation path.
                // PacienteConverter uses Roles.Empresa and the "/SGH/ExternalID" path instead.
                var plan = planIO.SearchByExternalID(turnoSGH.planes, cobertura.EntRoleID, turnoSGH.EmpresaID, null, (int)Roles.SistemaExterno, "/EntityRelation/ExternalID").FirstOrDefault();
                if (plan != null)
                {
                    turno.Prestaciones = new List<CitaPrestacion>()
                    {
                        new CitaPrestacion()
                        {
                            Cobertura = new Cobertura()
                            {
                                EntRoleID = cobertura.EntRoleID,
                                EntityID = cobertura.EntityID
                            },
                            Plan = new Plan()
                            {
                                EntRoleID = plan.EntRoleID,
                                EntityID = plan.EntityID
                            },
                            NroAfiliado = turnoSGH.nro_afiliado
                        }
                    };
                }
            }

            return turno;
        }

        internal static TurnoSGH Convertir(Cita cita, string empresaID, IDbConnection webfeelConnection, IDbTransaction transaction)
        {
            using (var dbContext = new DBContext(webfeelConnection, transaction))
            {
                var empRep = new EmpresasRepository(dbContext);
                var empresa = empRep.Get(empresaID);
                // The patient check runs only when CheckConnectionString returns false. When it
                // returns true, no TurnoSGH is built and the caller gets null.
                if (!Util.CheckConnectionString(empresa))
                {
                    var empRelRep = new EntityRelationRepository(dbContext);
                    // This requires at least one patient in cita.Pacientes. The query looks for
                    // relations of the first patient, in either patient role, with the empresa
                    // that are valid today.
                    var rels = empRelRep.Get(empresaID, new List<int> { (int)Roles.Empresa }, cita.Pacientes.FirstOrDefault().EntityID, new List<int> { (int)Roles.Paciente, (int)Roles.PacienteTemporario }, null, null, DateTime.Today);
                    // A patient with no such relation is created in SGH for this one empresa. Any
                    // error returned aborts the conversion.
                    if (!rels.Any())
                    {
                        var pacSGH = new PacienteSGHServices(dbContext);
                        var errorCreatingPatient = pacSGH.CreatePatient(cita.Pacientes.FirstOrDefault(), new List<Empresa>() { empresa });
                        if (errorCreatingPatient.Any())
                            throw new BusinessException($"Error al crear paciente en {empresa.Description}");
                    }
                }
                else
                {
                    return null;
                }
            }


            var eri = new EntityRelationIO(webfeelConnection, transaction);

            // Each lookup takes the first external ID of the entity's relation to the empresa, or
            // null when none exists. First() requires at least one specialty and at least one
            // agendable. The null results are rejected by the TryParse checks further down.
            var empSucID = eri.GetExternalIDs(cita.Agenda.Sede.EntRoleID, empresaID, EntityRelationIO.GetRelationType(Roles.Sede, Roles.Empresa))
                .FirstOrDefault()?.ExternalID;
            var codEspecialidad = eri.GetExternalIDs(cita.Agenda.Especialidades.First().EntRoleID, empresaID, EntityRelationIO.GetRelationType(Roles.Especialidad, Roles.Empresa))
                .FirstOrDefault()?.ExternalID;
            var matricula = eri.GetExternalIDs(cita.Agenda.Agendables.First().EntRoleID, empresaID, EntityRelationIO.GetRelationType(Roles.Profesional, Roles.Empresa))
                .FirstOrDefault()?.ExternalID;


            // These defaults survive when the appointment has no patients. In that case
            // historia_clinica and obra_social stay 0, and nro_doc, apellido_nombre and planes
            // stay null. telefono and email then fall back to their placeholders.
            var historia_clinica = 0;
            var obra_social = 0;
            string planes = null;
            Paciente webfeelPac = null;

            if (cita.Pacientes != null && cita.Pacientes.Any())
            {
                var historiaID = eri.GetExternalIDs(cita.Pacientes.First().EntRoleID, empresaID, EntityRelationIO.GetRelationType(Roles.Paciente, Roles.Empresa))
                .FirstOrDefault()?.ExternalID;

                // With patients present, Prestaciones must hold an entry with both a Cobertura and
                // a Plan.
                var externalCoberturaID = eri.GetExternalIDs(cita.Prestaciones.First().Cobertura.EntRoleID, empresaID, EntityRelationIO.GetRelationType(Roles.Cobertura, Roles.Empresa))
                    .FirstOrDefault()?.ExternalID;

                planes = eri.GetExternalIDs(cita.Prestaciones.First().Plan.EntRoleID, empresaID, EntityRelationIO.GetRelationType(Roles.Plan, Roles.Empresa))
                    .FirstOrDefault()?.ExternalID;

                if (externalCoberturaID == null || planes == null)
                {
                    throw new BusinessException("La Cobertura y/o el Plan seleccionados no se encuentran disponibles en esa sede.");
                }

                // A patient without a clinical history in this empresa is sent as history 0 rather
                // than rejected. The error below therefore fires only for a non-numeric id.
                if (string.IsNullOrWhiteSpace(historiaID))
                {
                    historiaID = "0";
                }

                webfeelPac = new PacienteIO(webfeelConnection, AppConfig.Instance.DatosPersonalesXmlPaths, transaction).GetConDatosPers(cita.Pacientes.First().EntRoleID);
                // The patient is run through ParseXMLDatosPersonales before its coverages,
                // documents, phone and email are read below.
                PatientActServices.ParseXMLDatosPersonales(webfeelPac);

                // A blank affiliate number is filled on the passed-in Cita itself. It takes the
                // patient's first coverage number when that coverage has the same insurer as the
                // appointment, and "0" otherwise.
                if (string.IsNullOrWhiteSpace(cita.Prestaciones.First().NroAfiliado))
                { 
                    if(cita.Prestaciones.First().Cobertura.EntRoleID == webfeelPac.Coberturas.FirstOrDefault()?.FinanciadorID)
                    {
                        cita.Prestaciones.First().NroAfiliado = webfeelPac.Coberturas.First().NroAfiliado;
                    }
                    else
                    {
                        cita.Prestaciones.First().NroAfiliado = "0";
                    }
                }


                if (!int.TryParse(historiaID, out historia_clinica))
                {
                    throw new BusinessException("El paciente no se encuentra en la sede.");
                }
                if (!int.TryParse(externalCoberturaID, out obra_social))
                {
                    throw new BusinessException("El paciente tiene una cobertura no reconocida en la sede.");
                }
            }

            // These three checks run whether or not the appointment has patients.
            if (!int.TryParse(empSucID, out int empsuc))
            {
                throw new BusinessException("La sede de este turno no se encuentra en SGH.");
            }
            if (!int.TryParse(codEspecialidad, out int codigo_especialidad))
            {
                throw new BusinessException("La especialidad de este turno no se encuentra en la sede.");
            }
            if (!int.TryParse(matricula, out int matri))
            {
                throw new BusinessException("El profesional de este turno no se encuentra en la sede.");
            }

            // fecha_turno recombines the date and the time of day, e.g. Fecha at midnight plus
            // Hora 09:30 gives 09:30 that day. nro_cobertura is always sent as null.
            var turno = new TurnoSGH()
            {
                id_turno = cita.ID,
                empsuc = empsuc,
                codigo_especialidad = codigo_especialidad,
                matricula = matri,
                fecha_turno = cita.Fecha.Add(cita.Hora),
                historia_clinica = historia_clinica,
                nro_doc = webfeelPac?.Documentos?.FirstOrDefault()?.Value,
                nro_cobertura = null,
                obra_social = obra_social,
                planes = planes,
                nro_afiliado = cita.Prestaciones?.First()?.NroAfiliado,
                apellido_nombre = webfeelPac?.FullName,
                telefono = !string.IsNullOrWhiteSpace(webfeelPac?.TelefonoParticular) ? webfeelPac?.TelefonoParticular : "No Especifica",
                email = !string.IsNullOrWhiteSpace(webfeelPac?.Email) ? webfeelPac?.Email : "NoEspecifica@NoEspecifica.com"
            };

            return turno;
        }

        /// <summary>
        /// Maps "A" to "A", "C" to "N" and "R" to "P". Every other value, including null, leaves
        /// estadoMW null.
        /// </summary>
        private static string EstadoMW(string estadoSGH)
        {
            string estadoMW = null;
            switch (estadoSGH)
            {
                case "A": estadoMW = "A"; break;
                case "C": estadoMW = "N"; break;
                case "R": estadoMW = "P"; break;
                case "U": case "X": estadoMW = null; break;
            }
            return estadoMW;
        }
    }
}
