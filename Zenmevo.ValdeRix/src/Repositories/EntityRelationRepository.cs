/*
 * Reads and writes entity relation records through one EntityRelationIO, built at construction
 * from the context's connection and transaction. Most methods hand their arguments straight to
 * that IO object. GetWithEntityRole and SearchNotRelatedByRole also reshape the results: each raw
 * role record becomes a concrete role through PersonRoleService or EntityRoleService, chosen by
 * whether the role ID is a person role, and Agendable roles lose their signature stamp and photo.
 * The batch Insert and Update wrap their loops in BeginTransaction and CommitTransaction on the
 * shared DBContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Relations;
using Zenmevo.Webfeel.IO;
using Zenmevo.ValdeRix.Services;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EntityRelationRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Created once in the constructor and shared by every method, so all calls run on the
        /// connection and transaction the context had at that moment.
        /// </summary>
        private readonly EntityRelationIO entityRelationIO;
        public EntityRelationRepository(DBContext dBContext) : base(dBContext)
        {
            entityRelationIO = new EntityRelationIO(dBContext.Connection, dBContext.Transaction);
        }
        

		/// <summary>
        /// Obtiene una IEnumerable de EntityRelation segun los criterios pasados como parametro.
        /// </summary>
        /// <param name="EntityID">Requerido. La string a comparar con EntityID</param>
        /// <param name="RolIDs">Requerido. El Identificador del Rol que se va a buscar. Usar RolIDs</param>
        /// <param name="EntityRelatedID">Requerido. RelatedID a buscar.</param>
        /// <param name="RolRelatedIDs">Requerido. El Identificador del RolRelatedID que se va a buscar. Usar RolRelatedIDs</param>
        /// <param name="RelationType">Puede ser null.</param>
        /// <param name="DateFrom">Puede ser null. Mayor o igual a este parámetro</param>
        /// <param name="DateTo">Puede ser null. Menor o igual a este parámetro</param>
        public IEnumerable<EntityRelation> Get(
                   string EntityID = null, IEnumerable<int> RolIDs = null,
                   string EntityRelatedID = null, IEnumerable<int> RolRelatedIDs = null,
                   string RelationType = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            return entityRelationIO.Get(EntityID, RolIDs,
                                        EntityRelatedID, RolRelatedIDs,
                                        RelationType, DateFrom, DateTo);
        }
        /// <summary>
        /// Single-role form of the query above, for callers that filter on one RolID and one
        /// RolRelatedID instead of sets.
        /// </summary>
        public IEnumerable<EntityRelation> Get(
                    string EntityID = null, int? RolID = null,
                    string EntityRelatedID = null, int? RolRelatedID = null,
                    string RelationType = null, DateTime? DateFrom = null, DateTime? DateTo = null)
        {
            return entityRelationIO.Get(EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, DateFrom, DateTo);
        }
        public IEnumerable<Models.Relations.EntityRelationQuantity> GetQuantity(string EntityID = null, IEnumerable<int> RolIDs = null)
        {
            return entityRelationIO.GetQuantity(EntityID, RolIDs);
        }
        
        
        public PagedList<EntityRelation> GetWithEntityRole(
                        string EntityID = null, int? RolID = null,
                       string EntityRelatedID = null, int? RolRelatedID = null,
                       string RelationType = null, DateTime? DateFrom = null, DateTime? DateTo = null,
                       PadreHijos traePadreHijos = PadreHijos.Todo,
                       string query = null, int? start = null, int? limit = null, bool useCollate = false)
        {
            
            var rdo = entityRelationIO.GetWithEntityRole(EntityID, RolID,
                                         EntityRelatedID, RolRelatedID,
                                         RelationType, DateFrom, DateTo,
                                         query, start, limit, (int?)traePadreHijos ,useCollate);
            foreach (var relation in rdo.Items)
            {
                
                if (traePadreHijos == 0 || traePadreHijos == PadreHijos.SoloPadres)
                {
                    if (Models.Enums.IsPersonRole((int)relation.RolID))
                    {
                        // The cast needs the loaded record to be a PersonRole; a record of another
                        // type throws InvalidCastException here.
                        relation.EntityRole = (IEntityRole)PersonRoleService.ConvertToRole((PersonRole)relation.EntityRole);

                        // Agendable-role records are cast to Agendable and have their signature
                        // stamp and photo cleared, so relation lists never carry that image data.
                        if(relation.RolID == (int)Models.Enums.Roles.Agendable)
                        {
                            // Relies on ConvertToRole returning an Agendable for the Agendable
                            // role ID; any other type makes this cast throw.
                            Agendable medico = (Agendable)relation.EntityRole;
                            medico.StampSignature = null;
                            medico.Photo = null;
                        }

                    }
                    else
                        relation.EntityRole = EntityRoleService.ConvertToRole((EntityRole)relation.EntityRole);
                }
                else
                {
                    // Clearing the side that was not asked for means callers get null there rather
                    // than an unconverted raw record.
                    relation.EntityRole = null;
                }

                
                // Mirrors the parent-side block for the related side. For example, SoloHijos skips
                // the block above (EntityRole becomes null) and converts EntityRoleRelated here.
                if (traePadreHijos == 0 || traePadreHijos == PadreHijos.SoloHijos)
                {
                    if (Models.Enums.IsPersonRole((int)relation.RolRelatedID))
                    {
                        relation.EntityRoleRelated = (IEntityRole)PersonRoleService.ConvertToRole((PersonRole)relation.EntityRoleRelated);
                      
                        if(relation.RolRelatedID == (int)Models.Enums.Roles.Agendable)
                        {
                            Agendable medico = (Agendable)relation.EntityRoleRelated;
                            medico.StampSignature = null;
                            medico.Photo = null;
                        }
                    }
                    else
                        relation.EntityRoleRelated = EntityRoleService.ConvertToRole((EntityRole)relation.EntityRoleRelated);
                }
                else
                {
                    // With SoloPadres the related role is dropped.
                    relation.EntityRoleRelated = null;
                }
            }
            // The same PagedList is returned; its items were changed in place, and the paging data
            // is left as the IO set it.
            return rdo;

        }
        
        /// <summary>
        /// Finds role records not yet related, then converts them. The kind of conversion depends
        /// on RolRelatedID. If it is a person role, each item is converted by its own RoleID. If
        /// not, every item is treated as an EntityRole.
        /// </summary>
        public PagedList<Models.Entities.IEntityRole> SearchNotRelatedByRole(
                        string EntityID, int RolID,
                        string EntityRelatedID, int RolRelatedID,
                        string desc = null, int? start = null, int? limit = null, bool useCollate= false)
        {
            
            var rdo = entityRelationIO.SearchNotRelatedByRole(EntityID, RolID, EntityRelatedID, RolRelatedID, desc, start, limit,useCollate); 
            List < Models.Entities.IEntityRole > list= new List<Models.Entities.IEntityRole>();
            // The branch is chosen once for the whole page by RolRelatedID, not per item.
            if (Models.Enums.IsPersonRole(RolRelatedID))
            {
				foreach (var item in rdo.Items)
				{
					// Inside the person branch, results can still be of either kind, so each item
					// is checked on its own RoleID before it is converted.
					var persona = Models.Enums.IsPersonRole(item.RoleID) ?
							(IEntityRole)PersonRoleService.ConvertToRole((PersonRole)item) :
							EntityRoleService.ConvertToRole((EntityRole)item);

                    //Si es medico, filtro el sello y la foto por default
                    if ((EntityID != null && RolRelatedID == (int)Models.Enums.Roles.Agendable) || (EntityRelatedID != null && RolID == (int)Models.Enums.Roles.Agendable))
                    {
                        // The condition depends only on the arguments, so when it holds every item
                        // is cast to Agendable. For example, with EntityID set and RolRelatedID =
                        // Agendable, all results lose their stamp and photo.
                        Agendable medico =(Agendable) persona;
                        medico.StampSignature = null;
                        medico.Photo = null;
					}
                   
                    list.Add(persona);
				}
               
            }
            else
            {
                foreach (var item in rdo.Items)
                {
                    // In this branch every item must be an EntityRole, or the cast throws.
                    list.Add(EntityRoleService.ConvertToRole((EntityRole)item));
                }
                
            }
            // Replaces the raw items with the converted ones and keeps the page's other values.
            rdo.Items = list;
            return rdo;
        }
        /// <summary>
        /// Returns the Prestacion records not related to EntityID, optionally narrowed by query,
        /// each wrapped as an IEntityRole proxy.
        /// </summary>
        public IEnumerable<Models.Entities.IEntityRole> SearchNotRelatedServicesByRole(
                        string EntityID, 
                        string query = null)
        {
            IEnumerable<Prestacion> rdo = entityRelationIO.GetNotRelatedServices (EntityID,query);
            List<IEntityRole> Convert = new List<IEntityRole>();

            // Copying into a list enumerates the IO result exactly once, here, before returning.
            foreach(Prestacion p in rdo)
            {

                // The same Prestacion is both the receiver and the argument of ToProxyEntityRole.
                Convert.Add(p.ToProxyEntityRole(p));
            
            }

            return Convert;
        }
        public EntityRelation Get(int ID)
        {
            return entityRelationIO.Get(ID);
        }
        
        public IEnumerable<EntityRelation> GetEmpresaFromSede(string ID)
        {
            return entityRelationIO.GetEmpresaFromSede(ID);
        }
       
        public void Insert(EntityRelation entityrelation)
        {
            entityRelationIO.Insert(entityrelation);
        }
        /// <summary>
        /// Inserts the whole batch inside one transaction on the shared context.
        /// </summary>
        public void Insert(IEnumerable<EntityRelation> entityrelations)
        {
            if (entityrelations == null)
                throw new ArgumentNullException("entityrelations");

            //Force evaluation
            entityrelations = entityrelations.ToList();
            // The sequence is already a list at this point, so an exception while producing it
            // happens before any transaction is opened.
            _dbContext.BeginTransaction();
            foreach (var er in entityrelations)
            {
                entityRelationIO.Insert(er);
            }
            // If any insert throws, this commit is never reached and the exception goes to the
            // caller.
            _dbContext.CommitTransaction();
        }
        public void Update(EntityRelation entityrelation)
        {
            entityRelationIO.Update(entityrelation);
        }
        /// <summary>
        /// Unlike the batch Insert, the sequence is not checked for null or copied first, so a lazy
        /// sequence runs its code while the transaction is open.
        /// </summary>
        public void Update(IEnumerable<EntityRelation> entityrelations)
        {
            _dbContext.BeginTransaction(); 
            foreach (var er in entityrelations)
            {
                entityRelationIO.Update(er);
            }
            _dbContext.CommitTransaction();
        }
        public void Delete(int idRelation)
        {
            entityRelationIO.Delete(idRelation);
        }
        /// <summary>
        /// The whole ID set goes to the IO in one call; this method opens no transaction, unlike
        /// the batch Insert and Update.
        /// </summary>
        public void Delete(IEnumerable<int> idRelations)
        {
            entityRelationIO.Delete(idRelations);
        }
        /// <summary>
        /// Looks up external IDs for one child role record (entRoleIDHijo), optionally narrowed by
        /// parent entity and relation type. campo and campoTipo are passed through unchanged.
        /// </summary>
        public IEnumerable<EntityRelationExternalID> GetExternalIDs(int entRoleIDHijo, string entityIDPadre = null, string relationType = null, string campo = "ExternalID", string campoTipo = "ExternalIDType", bool useCollate = false)
        {
            return entityRelationIO.GetExternalIDs(entRoleIDHijo, entityIDPadre, relationType, campo, campoTipo, useCollate);
        }

        /// <summary>
        /// Same lookup keyed by entity and role filters instead of one child record. All filters
        /// are optional and forwarded as given.
        /// </summary>
        public IEnumerable<EntityRelationExternalID> GetExternalIDs(
                        string EntityID = null, IEnumerable<int> RolIDs = null,
                        string EntityRelatedID = null, IEnumerable<int> RolRelatedIDs = null,
                        string RelationType = null, DateTime? DateFrom = null, DateTime? DateTo = null,
                        string campo = "ExternalID", string campoTipo = "ExternalIDType", bool useCollate = false)
        {
            return entityRelationIO.GetExternalIDs(EntityID, RolIDs,
                                        EntityRelatedID, RolRelatedIDs,
                                        RelationType, DateFrom, DateTo, campo, campoTipo, useCollate);
        }
        /// <summary>
        /// Multi-value form: it takes sets of entity IDs and adds a filter on related role record
        /// IDs (EntRoleRelatedIDs). Unlike the overloads above, it takes no useCollate argument.
        /// </summary>
        public IEnumerable<EntityRelationExternalID> GetManyExternalIDs(
                        IEnumerable<string> EntityIDs = null, IEnumerable<int> RolIDs = null,
                        IEnumerable<string> EntityRelatedIDs = null, IEnumerable<int> EntRoleRelatedIDs = null, IEnumerable<int> RolRelatedIDs = null,
                        string RelationType = null, DateTime? DateFrom = null, DateTime? DateTo = null,
                        string campo = "ExternalID", string campoTipo = "ExternalIDType")
        {
            return entityRelationIO.GetManyExternalIDs(EntityIDs, RolIDs,
                                        EntityRelatedIDs, EntRoleRelatedIDs, RolRelatedIDs,
                                        RelationType, DateFrom, DateTo, campo, campoTipo);

        }

        /// <summary>
        /// Takes sets of entity IDs on both sides but only a single role ID for each side;
        /// GetManyRoles below takes sets for the roles too.
        /// </summary>
        public IEnumerable<EntityRelation> GetMany
                (
                        IEnumerable<string> EntityID = null, int? RolID = null,
                        IEnumerable<string> EntityRelatedIDs = null, int? RolRelatedID = null,
                        string RelationType = null, DateTime? DateFrom = null, DateTime? DateTo = null
                )
        {
            return entityRelationIO.GetMany(EntityID, RolID, EntityRelatedIDs, RolRelatedID, RelationType, DateFrom, DateTo);
        }

        public IEnumerable<EntityRelation> GetManyRoles
                (
                        IEnumerable<string> EntityID = null, IEnumerable<int> RolIDs = null,
                        IEnumerable<string> EntityRelatedIDs = null, IEnumerable<int> RolRelatedIDs = null,
                        string RelationType = null, DateTime? DateFrom = null, DateTime? DateTo = null
                )
        {
            return entityRelationIO.GetManyRoles(EntityID, RolIDs, EntityRelatedIDs, RolRelatedIDs, RelationType, DateFrom, DateTo);
        }

        /// <summary>
        /// Returns relations with their roles within the optional date range; useCollate is passed
        /// through to the IO.
        /// </summary>
        public IEnumerable<EntityRelationWithRoles> GetServicesRelations(DateTime? DateFrom = null, DateTime? DateTo = null, bool  useCollate = false)
        {
            return entityRelationIO.GetServicesRelations(DateFrom, DateTo, useCollate);
        }

        /// <summary>
        /// GetWithEntityRole compares this value against 0 and sends its int value to the IO, so
        /// member order matters: reordering would change what each value selects.
        /// </summary>
        public enum PadreHijos
        {
            Todo,
            SoloHijos,
            SoloPadres
        }

    }
}
