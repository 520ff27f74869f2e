/*
 * Wraps role-to-role relation records around one EntityRolRelationIO, built in the constructor
 * from the base context's connection and transaction. Every method forwards its arguments to that
 * object unchanged, with no checks or conversion. Records are addressed by the pair EntityRolID
 * and EntityRolIDRelated, as Get and Delete show.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EntityRolRelationRepository : ServiceWithDbContext
    {
        private EntityRolRelationIO entityRolRelationIO;

        public EntityRolRelationRepository(DBContext dBContext) : base(dBContext)
        {
            entityRolRelationIO = new EntityRolRelationIO(_dbContext.Connection, _dbContext.Transaction);
        }
        
        /// <summary>
        /// Both IDs are required, and the lookup uses the pair as its key.
        /// </summary>
        public EntityRolRelation Get(int EntityRolID, int EntityRolIDRelated)
        {
            return entityRolRelationIO.Get(EntityRolID, EntityRolIDRelated);
        }
       
        public IEnumerable<EntityRolRelation> GetAll()
        {
            return entityRolRelationIO.GetAll();
        }
        
        /// <summary>
        /// Filters only on the related side of the pair.
        /// </summary>
        public IEnumerable<EntityRolRelation> GetByEntityRolIDRelated(int EntityRolIDRelated)
        {
            return entityRolRelationIO.GetByEntityRolIDRelated(EntityRolIDRelated);
        }
        
        public void Insert(EntityRolRelation entityRoleRelation)
        {
            entityRolRelationIO.Insert(entityRoleRelation);
        }

        public void Update(EntityRolRelation entityrelation)
        {
            entityRolRelationIO.Update(entityrelation);
        }
        
        /// <summary>
        /// Deletes by the same two-ID key that Get takes.
        /// </summary>
        public void Delete(int EntityRolID, int EntityRolIDRelated)
        {
            entityRolRelationIO.Delete(EntityRolID, EntityRolIDRelated);
        }
    }
}
