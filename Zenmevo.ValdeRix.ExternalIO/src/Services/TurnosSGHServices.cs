/*
 * Adapts SGH to the Webfeel appointment flow. Appointments convert both ways through
 * TurnoConverter on the base context's connection and transaction. Schema validation checks the
 * coverage and plan through a CoberturaPlanHelpers instance that is cached per coverage/plan pair.
 * Available specialties come from the SGH database for the site's company and are mapped back to
 * Webfeel specialties. SGH offers no free slots here, never replaces local appointments, and Get
 * returns no appointment, so scheduling data comes from Webfeel itself.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Utils;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Services.Turnos.Expreso;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;
using System.Linq;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public class TurnosSGHServices : TurnosExternalServices
    {
        /// <summary>
        /// Cache shared by calls on this instance; cobertura and plan record the pair it was built
        /// for.
        /// </summary>
        private CoberturaPlanHelpers coberturaPlanHelpers;
        private int? cobertura;
        private int? plan;
        /// <summary>
        /// Built once in the constructor and reused to map SGH specialty IDs to Webfeel
        /// specialties.
        /// </summary>
        readonly Mappers _mapper;

        public TurnosSGHServices(DBContext webfeelDbContext) : base(webfeelDbContext)
        {
            _mapper = new Mappers(webfeelDbContext);
        }

        public override Cita ConvertTurno(ExternalTurno turnoSGH)
        {
            // The cast throws InvalidCastException for any ExternalTurno that is not a TurnoSGH.
            return TurnoConverter.Convertir((TurnoSGH)turnoSGH, webfeelDbContext.Connection, webfeelDbContext.Transaction, webfeelDbContext);            
        }

        /// <summary>
        /// SGH turnos carry the Webfeel appointment ID as id_turno, so the turno is built from the
        /// ID alone.
        /// </summary>
        public override ExternalTurno ConvertTurno(int externalID)
        {
            return new TurnoSGH { id_turno = externalID };
        }

        public override ExternalTurno ConvertTurno(Cita turno, string empresaID)
        {           
            return TurnoConverter.Convertir(turno, empresaID, webfeelDbContext.Connection, webfeelDbContext.Transaction);
        }

        /// <summary>
        /// Always true, so schema validation is requested for every schema.
        /// </summary>
        public override bool HayQueValidarEsquema()
        {
            return true;
        }

        public override IEnumerable<Regla> ValidarEsquema(AgendaEsquemaDia esquema, CriterioExpresoDTO criterios, bool useCollate = false)
        {
            var reglas = new List<Regla>();

            // If either value is null, no rule is checked and the list comes back empty.
            if (criterios.Cobertura.HasValue && criterios.Plan.HasValue)
            {
                // The helper belongs to this instance. It is rebuilt when it is
                // missing or when the coverage/plan pair differs from the pair stored on this
                // instance.
                if (coberturaPlanHelpers == null || !(criterios.Cobertura == cobertura && criterios.Plan == plan))
                {
                    // useCollate is read only on a rebuild. Calls with the pairs (5,1), (5,1),
                    // (5,2) build, reuse and rebuild, and the second call keeps the first call's
                    // useCollate whatever it passes.
                    coberturaPlanHelpers = new CoberturaPlanHelpers(this.webfeelDbContext, criterios.Cobertura, criterios.Plan, useCollate);
                    cobertura = criterios.Cobertura;
                    plan = criterios.Plan;
                }

                // A null result means the pair passed; the list holds at most this one rule.
                var cob = coberturaPlanHelpers.ExisteRelacionCoberturaPlan(esquema);
                if (cob != null)
                {
                    reglas.Add(cob);
                }
            }

            return reglas;
        }

        public override bool HayQueBuscarEspecialidadesDisponibles(int? SedeID = null, int? AgendableID = null)
        {
            var empRepository = new EmpresaSedeRepository(this.webfeelDbContext, (int)Roles.Paciente);
            // SedeID.Value throws InvalidOperationException when SedeID is null. If no company
            // exists for the site, the null-conditional below makes the result false.
            var empresa = empRepository.GetBySede(SedeID.Value, false).FirstOrDefault();
            return !string.IsNullOrWhiteSpace(empresa?.ConnectionString); 
        }

        public override IEnumerable<Especialidad> GetEspecialidadesDisponiblesBySedeAgendable(int? SedeID = null, int? AgendableID = null)
        {
            IEnumerable<int> especialidades = new List<int>();
            List<Especialidad> especialidadesWebfeel = new List<Especialidad>();
            var empRepository = new EmpresaSedeRepository(this.webfeelDbContext, (int)Roles.Paciente);
            var webfeelRepository = new WebfeelRepository(this.webfeelDbContext);

            // Unlike the check above, empresa is not null-checked here, so a site without a
            // company ends in NullReferenceException; AgendableID must also have a value.
            var empresa = empRepository.GetBySede(SedeID.Value, false).FirstOrDefault();
            IEnumerable<EntityRelationExternalID> experienceExternalId = webfeelRepository.EntityRelations.GetExternalIDs(AgendableID.Value, empresa.EntityID, RoleValuesRelationTypes[(Roles.Empresa, Roles.Agendable)], "ExternalID", "ExternalIDType", false);

            // A professional with no ExternalID toward this company gets a BusinessException
            // instead of an empty list.
            if (!experienceExternalId.Any())
            {
                throw new BusinessException("El profesional no posee una matrícula correctamente cargada.");
            }
            // Only the first ExternalID is used, and the external connection is disposed before
            // the mapping loop.
            using (var cnx = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                EspecialidadSGHIO specialtySGHIO = new EspecialidadSGHIO(cnx);
                especialidades = specialtySGHIO.GetEspecialidadesDisponiblesByProfesional(experienceExternalId.FirstOrDefault().ExternalID);
            }
            foreach(var especialidad in especialidades)
            {
                // Each SGH ID is mapped as text; IDs with no Webfeel match are skipped, so the
                // result can be shorter than the SGH list.
                var especialidadWebFeel = _mapper.GetEspecialidadByExternalID(especialidad.ToString(), empresa.EntityID);
                if(especialidadWebFeel != null)        
                    especialidadesWebfeel.Add(especialidadWebFeel);
                
            }

            return especialidadesWebfeel;
        }

        /// <summary>
        /// SGH offers no free slots; only local appointments are offered.
        /// </summary>
        public override IEnumerable<Cita> GetTurnosDisponibles(System.DateTime desde, System.DateTime hasta, int? sede = null, int? agendable = null, int? especialidad = null, bool paraWeb = false)
        {
            return new List<Cita>();
        }

        public override bool ReemplazaTurnosLocales(Cita turno)
        {
            // False, so local appointments are always kept.
            return false;
        }

        public override ExternalTurno Get(string id)
        {
            // Returns null for every id.
            return null;
        }
    }
}
