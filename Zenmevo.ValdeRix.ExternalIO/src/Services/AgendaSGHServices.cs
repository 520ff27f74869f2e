/*
 * Translates local agenda schemes and rest periods into the record shapes the external system
 * expects. ConvertAgenda and the single-rest ConvertirReceso both first pass the company to
 * Util.CheckConnectionString and return null when it reports true. Both then call TraeIDs to turn
 * the agenda's sede, up to three specialties and first agendable into external IDs, and parse each
 * one as an integer. The reverse direction is not supported: converting external rests back yields
 * an empty list, and reading agendas throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Services.Turnos;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public class AgendaSGHServices : AgendaExternalServices
    {
        /// <summary>
        /// Fallback consultorio codes keyed by the sede external ID that TraeIDs returns.
        /// ConvertAgenda uses this table only when the scheme has no physical space, and a sede ID
        /// without an entry makes that lookup throw KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> conss = new Dictionary<string, string>()
        {
            { "0", "5" },
            { "1", "01" },
            { "2", "1" },
            { "50", "0" },
            { "51", "G1" },
            { "52", "0" },
            { "60", "L1" },
            { "80", "3020" },
            { "81", "0003" },
            { "30", "0" },
            { "31", "1" }
        };

        public AgendaSGHServices(DBContext webfeelDbContext) : base(webfeelDbContext)
        {
        }

        public override IExternalAgenda ConvertAgenda(Esquema esquema, string locacionID)
        {
            var webfeelRepo = new WebfeelRepository(base.webfeelDbContext);
            var empresa = webfeelRepo.Empresas.Get(locacionID);

            if (WelreTro.Util.CheckConnectionString(empresa)) return null;

            int frequency = esquema.Frecuencia ?? 0;
            Agenda age = esquema.Agenda;

            // emp is the sede ID from TraeIDs; it is both parsed into empsuc and used as the key
            // into conss.
            var (emp, esp, sobreesp2, sobreesp3, prof) = TraeIDs(age, locacionID);

            // Start and end combine a date with a time of day: a DateFrom at midnight plus a
            // HoraDesde of 08:30 starts at 08:30 that day. DateFrom must have a value, while a
            // missing DateTo falls back to a fixed date before HoraHasta is added.
            DateTime start = esquema.DateFrom.Value;
            start = start.Add(esquema.HoraDesde);
            DateTime end = esquema.DateTo ?? new DateTime(2079, 01, 01);
            end = end.Add(esquema.HoraHasta);

            EspacioFisicoIO spfIO = new EspacioFisicoIO(base.webfeelDbContext.Connection, base.webfeelDbContext.Transaction);
            // The physical space is looked up only when one is set, so its Codigo can override the
            // conss fallback.
            var spf = esquema.EspacioFisicoID == null ? null : spfIO.Get((int)esquema.EspacioFisicoID);

            // The int.Parse calls throw FormatException if an external ID is not numeric, and the
            // second and third specialties stay null when TraeIDs found none. The consultorio
            // window defaults to the scheme's own start and end. Otherwise the window starts at
            // DateFrom plus only the time of day of HoraFromConsultorio, and ends on end's date at
            // HoraToConsultorio's time. So with HoraHasta 18:00 and HoraToConsultorio 17:00, the
            // window closes at 17:00 on the end date.
            MedicosHorariosSGH res = new MedicosHorariosSGH
            {
                empsuc = int.Parse(emp),
                matricula = int.Parse(prof),
                codigo_especialidad = int.Parse(esp),
                codigo_especialidad2 = string.IsNullOrWhiteSpace(sobreesp2) ? default(int?) : int.Parse(sobreesp2),
                codigo_especialidad3 = string.IsNullOrWhiteSpace(sobreesp3) ? default(int?) : int.Parse(sobreesp3),
                dia_semana = esquema.DiaSemana,
                fechahora_inicio = start,
                fechahora_fin = end,
                frecuencia = frequency <= 0 ? esquema.Frecuencia ?? 0 : frequency,
                sobre_turnos = esquema.Sobreturnos ?? 0,
                consultorio = spf != null ? spf.Codigo : conss[emp],
                fechahora_inicio_con = esquema.HoraFromConsultorio == null ? start : esquema.DateFrom.Value.Add(esquema.HoraFromConsultorio.Value.TimeOfDay),
                fechahora_fin_con = esquema.HoraToConsultorio == null ? end : end.Date.Add(esquema.HoraToConsultorio.Value.TimeOfDay),
            };

            return res;
        }

        /// <summary>
        /// Builds a blocked period for one agenda, loaded by agendaID and resolved to external IDs
        /// the same way as in ConvertAgenda.
        /// </summary>
        public override IExternalReceso ConvertirReceso(int agendaID, DateTime desde, DateTime? hasta, string motivo, string clave, string empresaID)
        {
            if (WelreTro.Util.CheckConnectionString(new WebfeelRepository(base.webfeelDbContext).Empresas.Get(empresaID))) return null;

            var age = new WebfeelRepository(base.webfeelDbContext).Agendas.GetByID(agendaID);
            var (sede, esp, sobreesp2, sobreesp3, prof) = TraeIDs(age, empresaID);

            // motivo may carry an R prefix, so "R3" becomes 3; any value that still fails to parse
            // after every R is removed falls back to 6.
            bool check = int.TryParse(motivo.Replace("R", string.Empty), out int valorMotivo);

            MedicosRestriccionesSGH res = new MedicosRestriccionesSGH
            {
                empsuc = int.Parse(sede),
                matricula = int.Parse(prof),
                codigo_especialidad = int.Parse(esp),
                codigo_especialidad2 = string.IsNullOrWhiteSpace(sobreesp2) ? default(int?) : int.Parse(sobreesp2),
                codigo_especialidad3 = string.IsNullOrWhiteSpace(sobreesp3) ? default(int?) : int.Parse(sobreesp3),
                fechahora_inicio = desde,
                fechahora_fin = hasta ?? new DateTime(2079, 01, 01),
                motivo = check ? valorMotivo : 6, //TURNOS EN CONSULTORIO BLOQUEOS
                clave = clave
            };

            return res;
        }

        /// <summary>
        /// Resolves each external ID through GetExternalIDs, with the company role on one side, the
        /// target role on the other and the relation type registered for that pair, taking the
        /// first match. The tuple is positional as (sede, esp, sobreesp2, sobreesp3, prof), so
        /// callers must destructure it in that order.
        /// </summary>
        private (string, string, string, string, string) TraeIDs(Agenda age, string empresaID)
        {
            WebfeelRepository webfeelRepo = new WebfeelRepository(webfeelDbContext);

            // If the agenda's sede has no EntityID, the sede is loaded by EntRoleID to obtain one.
            string sede = webfeelRepo.EntityRelations.GetExternalIDs(
                empresaID,
                new List<int>() { (int)Roles.Empresa },
                age.Sede.EntityID ?? webfeelRepo.Sedes.Get(age.Sede.EntRoleID).EntityID,
                new List<int> { (int)Roles.Sede },
                RoleValuesRelationTypes[(Roles.Empresa, Roles.Sede)]
                ).FirstOrDefault().ExternalID;

            // Index 0 is read unconditionally, so the agenda needs at least one specialty;
            // specialties beyond the third are ignored.
            Especialidad esp1 = webfeelRepo.Especialidades.Get(age.Especialidades[0].EntRoleID);
            string esp = webfeelRepo.EntityRelations.GetExternalIDs(
                empresaID,
                new List<int>() { (int)Roles.Empresa },
                esp1.EntityID,
                new List<int> { (int)Roles.Especialidad },
                RoleValuesRelationTypes[(Roles.Empresa, Roles.Especialidad)]
                ).FirstOrDefault().ExternalID;

            string sobreesp2 = null;
            //Verifico si tiene al menos 2 especialidades
            if (age.Especialidades.Count > 1)
            {
                Especialidad esp2 = webfeelRepo.Especialidades.Get(age.Especialidades[1].EntRoleID);
                sobreesp2 = webfeelRepo.EntityRelations.GetExternalIDs(
                empresaID,
                new List<int>() { (int)Roles.Empresa },
                esp2.EntityID,
                new List<int> { (int)Roles.Especialidad },
                RoleValuesRelationTypes[(Roles.Empresa, Roles.Especialidad)]
                ).FirstOrDefault().ExternalID;
            }

            string sobreesp3 = null;
            //Verifico si tiene tres especialidades
            if (age.Especialidades.Count > 2)
            {
                Especialidad esp3 = webfeelRepo.Especialidades.Get(age.Especialidades[2].EntRoleID);
                sobreesp3 = webfeelRepo.EntityRelations.GetExternalIDs(
                empresaID,
                new List<int>() { (int)Roles.Empresa },
                esp3.EntityID,
                new List<int> { (int)Roles.Especialidad },
                RoleValuesRelationTypes[(Roles.Empresa, Roles.Especialidad)]
                ).FirstOrDefault().ExternalID;
            }

            // The professional comes from the first agendable only, which is loaded without stamp
            // data.
            Agendable age1 = webfeelRepo.Agendables.Get(age.Agendables[0].EntRoleID, withStampData: false);
            string prof = webfeelRepo.EntityRelations.GetExternalIDs(
                empresaID,
                new List<int>() { (int)Roles.Empresa },
                age1.EntityID,
                new List<int> { (int)Roles.Profesional },
                RoleValuesRelationTypes[(Roles.Empresa, Roles.Profesional)]
                ).FirstOrDefault().ExternalID;

            // Only sede, first specialty and professional are mandatory; missing optional
            // specialties are passed on as null.
            if (sede == null || esp == null || prof == null)
            {
                throw new Exception("No se pudo encontrar el ID en SGH.");
            }

            return (sede, esp, sobreesp2, sobreesp3, prof);
        }

        /// <summary>
        /// Always returns a new empty list, so external rests are never mapped back.
        /// </summary>
        public override IEnumerable<Receso> ConvertirReceso(IEnumerable<IExternalReceso> recesos)
        {
            return new List<Receso>();
        }

        /// <summary>
        /// Agendas are not read back from SGH.
        /// </summary>
        public override IEnumerable<Agenda> Get(Empresa empresa = null, Agendable agendable = null)
        {
            throw new NotImplementedException();
        }
    }
}
