/*
 * Resolves doctors and their sede for requests from the external system, using parameters cast to
 * SGHExternalParameters. A short sede code, matched case-insensitively, becomes a company ID or a
 * sede EntRoleID through two fixed switches that list the same three codes; unknown codes throw.
 * The doctor is then looked up by external ID within that company and must match exactly one
 * agendable. Converting an external agendable directly is unsupported.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    class AgendableSGHServices : AgendablesExternalServices
    {
        /// <summary>
        /// Same context handed to the base constructor; it is also used to build _sedeRepository.
        /// </summary>
        public DBContext _webfeelDBContext;
        private SedeRepository _sedeRepository;

        public AgendableSGHServices(DBContext webfeelDBContext) : base(webfeelDBContext)
        {
            _webfeelDBContext = webfeelDBContext;
            _sedeRepository = new SedeRepository(_webfeelDBContext);
        }

        /// <summary>
        /// SGH has no agendable record of its own; doctors are resolved by external ID instead.
        /// </summary>
        public override Agendable ConvertFromExternal(ExternalAgendable externalAgendable)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws ArgumentException when the cast result is null or lacks Sede or IdDoctor.
        /// </summary>
        public override Agendable GetAgendableByExternalID(ExternalParameters parameters)
        {
            var validParameters = parameters.As<SGHExternalParameters>();
            if (validParameters == null || validParameters.Sede == null || validParameters.IdDoctor == null) {
                throw new ArgumentException("Invalid parameters for SGH.");
            }
            var empresaId = GetEmpresaIDByExternalParamSede(validParameters.Sede.ToLower());

            IEnumerable<Agendable> agendables;
            // The search runs on its own short-lived DBContext rather than the injected one,
            // restricted to relations with the external-system and company roles.
            using (var dbContext = new DBContext()) agendables = new AgendablesRepository(dbContext).SearchByExternalIDLegacy(validParameters.IdDoctor, empresaId, null, true, new List<int> { (int)Roles.SistemaExterno, (int)Roles.Empresa });
            if (agendables == null || !agendables.Any())
            {
                throw new Exception($"Agendable no federado. Natural code: {validParameters.IdDoctor}");
            }
            // Zero matches and several matches both throw with the doctor's code, so a successful
            // return always carries exactly one agendable.
            if (agendables.Count() > 1)
            {
                throw new Exception($"Agendable con multiple federacion. Natural code: {validParameters.IdDoctor}");
            }

            return agendables.FirstOrDefault();
        }

        public override List<Sede> GetSedesAgendableByExternalParameters(ExternalParameters parameters)
        {
            var validParameters = parameters.As<SGHExternalParameters>();
            if (validParameters == null || validParameters.Sede == null)
            {
                throw new ArgumentException("Invalid parameters for SGH.");
            }

            // The sede comes from the fixed code map rather than a query, and the result is always
            // a one-item list.
            var entRoleID = GetSedeEntRoleIDByExternalParamSede(validParameters.Sede.ToLower());

            var sede = _sedeRepository.Get(entRoleID);

            if (sede == null)
            {
                throw new Exception($"Sede no encontrada. EntRoleID: {entRoleID}");
            }

            return new List<Sede>() { sede };
        }

        /// <summary>
        /// Returns the company ID for a sede code; keep this map and
        /// GetSedeEntRoleIDByExternalParamSede in step when adding a code.
        /// </summary>
        private string GetEmpresaIDByExternalParamSede(string sede)
        {
            switch (sede.ToLower())
            {
                case "bzt":
                    return "57879DFE-591D-4D52-8E9C-7D82202FB8FF";
                case "ssi":
                    return "D47280E2-4C1F-463E-ADC9-87F350910BBF";
                case "cds":
                    return "1E2082FA-8EB5-4984-9EB1-6FA318F59667";
                default:
                    throw new Exception("Sede no configurada");
            }
        }

        private int GetSedeEntRoleIDByExternalParamSede(string sede)
        {
            switch (sede.ToLower())
            {
                case "bzt":
                    return 387122;
                case "ssi":
                    return 387124;
                case "cds":
                    return 387125;
                default:
                    throw new Exception("Sede no configurada");
            }
        }
    }
}
