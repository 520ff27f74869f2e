/*
 * Looks up, creates and updates candidates, giving the shared DBContext to every repository and
 * service it builds. Search maps the XML the repository returns for a document number and type
 * under the Candidato role. Create runs in one transaction: it inserts the candidate, its entity
 * role and a personal-data act carrying a Beneficiario participation, plus a Digitador
 * participation when a user id is given. Update inserts an act, rewrites the stored person's
 * names, birth date and sex, and then updates the candidate through the repository.
 */
using System;
using System.Data.SqlClient;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Ent = Zenmevo.Webfeel.Models.Entities;
using Models = Zenmevo.Webfeel.Models;


namespace Zenmevo.ValdeRix.Services
{
    public class CandidatoService : ServiceWithDbContext
    {
        public CandidatoService(DBContext dBContext) : base(dBContext)
        {
        }

        public Models.Candidato Search(string NroDoc = null, string TipoDoc = null)
        {
            var rep = new CandidatoRepository(_dbContext);
            return AppConfig.Mappers.CandidatoParseXML(rep.Search(NroDoc, Models.Enums.Roles.Candidato, TipoDoc));
        }

        public Models.Candidato Create(Models.Candidato candidato, string SystemID = null, int? usuario = null)
        {
            // The null check runs before the transaction opens, so nothing needs rolling back.
            if (candidato == null) throw new ArgumentNullException("candidato");

            _dbContext.BeginTransaction();
            try
            {

            var rep = new CandidatoRepository(_dbContext);
            var repERole = new EntityRoleRepository<EntityRole>(_dbContext);
            var actRep = new ActService(_dbContext);

            // When no SystemID is passed, the application name from AppConfig is used.
            var c = rep.Create(candidato, SystemID ?? AppConfig.Instance.AppName);

            // CREA EL ENTIROLE CANDIDATO
            IEntityRole entRole = (IEntityRole)PersonRoleService.ConvertToRole(candidato);
            repERole.Insert((EntityRole)entRole);

            // CREA EL ACTO PARA EL BENEFICIARIO, Y LA PARTICIPACION
            var act = rep.GetActDatosPersonales(candidato);
            // The participation type is found by enum name, and Enum.Parse throws if the name is
            // missing, which leads to a rollback.
            act.Participation.Add(new Models.Participation { ParticipationType = (int)Enum.Parse(typeof(Models.Enums.ParticipationTypes), "Beneficiario"), EntRoleID = candidato.EntRoleID, ActID = act.ActID });
            // With no user id, the act gets only the Beneficiario participation.
            if (usuario != null) act.Participation.Add(new Models.Participation { ParticipationType = (int)Enum.Parse(typeof(Models.Enums.ParticipationTypes), "Digitador"), EntRoleID = (int)usuario, ActID = act.ActID });
            actRep.Insert(act);
            // The returned candidate's ActID is replaced only when the insert gives the act an id.
            if(act.ActID != null)    c.ActID = act.ActID;
            // An exception before this point rolls the transaction back in the catch below.
            _dbContext.CommitTransaction();
            return c;
            }
            catch
            {
                _dbContext.RollbackTransaction();
                // A bare throw rethrows the original exception once the rollback is done.
                throw;
            }
        }

        /// <summary>
        /// Actualiza el candidato
        /// </summary>
        public Models.Candidato Update(Models.Candidato candidato, Models.Candidato candidatoFind)
        {
            //guarda el acto
            var rep = new CandidatoRepository(_dbContext);
            var prep = new PersonRepository(_dbContext);
            var actRep = new ActRepository(_dbContext);
            Act act = rep.GetActDatosPersonales(candidato);
            // The act holds the incoming data, while the participation uses the stored record's
            // role and act ids.
            act.Participation.Add(new Models.Participation { ParticipationType = (int)Enum.Parse(typeof(Models.Enums.ParticipationTypes), "Beneficiario"), EntRoleID = candidatoFind.EntRoleID, ActID = candidatoFind.ActID });
            actRep.Insert(act);

            // Keyed by the stored EntityID, this update overwrites only the listed fields.
            var person = new Person
            {
                EntityID = candidatoFind.EntityID,
                Names = candidato.Names,
                SurNames = candidato.SurNames,
                DOB = candidato.DOB,
                Sexo = candidato.Sexo
            };

            
            prep.Update(person);

            AppConfig.Mappers.CandidatoParseXML(candidato);
            // The repository gets the new and stored models and the application name.
            return rep.Update(candidato, candidatoFind, AppConfig.Instance.AppName);
        }
    }
}
