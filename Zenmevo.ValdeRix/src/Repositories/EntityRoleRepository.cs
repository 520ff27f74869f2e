using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.IO;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.ValdeRix.Repositories
{
    /// <summary>
    /// Este objeto solo sirve como generico
    /// </summary>
    public class EntityRoleRepository : ServiceWithDbContext
    {
        public EntityRoleRepository(DBContext dBContext) : base(dBContext) { }

        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public T Get<T>(int entRoleId, string CampoDescrip = null) where T : EntityRole
        {
            // A blank description column falls back to the one registered for type T.
            if (string.IsNullOrWhiteSpace(CampoDescrip))
                CampoDescrip = Enums.GetCampoDescripByType(typeof(T));
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).Get(entRoleId, CampoDescrip);

        }
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public IEnumerable<T> GetAll<T>(string CampoDescrip = null, IEnumerable<string> Empresas  = null) where T : EntityRole
        {
            if (string.IsNullOrWhiteSpace(CampoDescrip))
                CampoDescrip = Enums.GetCampoDescripByType(typeof(T));
            // The role id comes from T itself, so T must be a type that Enums can map to a role.
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).GetAll(Enums.GetRoleByType(typeof(T)), CampoDescrip, Empresas);
        }
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// Busca por entityId (agrega: 1,2,3 al final de la id)
        /// </summary>
        public IEnumerable<T> GetByEntityID<T>(string entityId) where T : EntityRole
        {
            // Role id and description column both come from T; use the overload below to set them
            // explicitly.
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).GetByEntityID((int)Enums.GetRoleByType(typeof(T)), entityId, Enums.GetCampoDescripByType(typeof(T)));
        }
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public IEnumerable<T> GetByEntityID<T>(int roleID, string entityId, string CampoDescrip) where T : EntityRole
        {
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).GetByEntityID(roleID, entityId, CampoDescrip);

        }
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public string GetEntityID<T>(int EntRoleID) where T : EntityRole
        {
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).GetEntityID(EntRoleID);
        }
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public int GetEntRoleID<T>(Enums.Roles RoleID, string EntityID) where T : EntityRole
        {
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).GetEntRoleID(RoleID, EntityID);
        }
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public IEnumerable<T> GetMany<T>(IEnumerable<int> entRoleIDs, string CampoDescrip) where T : EntityRole
        {
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).GetMany(entRoleIDs, CampoDescrip);
        }
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// Busca por entityId (agrega: 1,2,3 al final de la id)
        /// </summary>
        public IEnumerable<T> GetManyByEntityID<T>(IEnumerable<string> entityIds, string CampoDescrip) where T : EntityRole
        {
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).GetManyByEntityID(entityIds, CampoDescrip);
        }
        /// <summary>
        /// Insertarar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public EntityRole Insert<T>(T entityRole, string user = null) where T : EntityRole
        {
            // Returns the base EntityRole, not T; callers need a cast to get back the typed
            // record.
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).Insert(entityRole, user);
        }
        
        
        /// <summary>
        /// Buscar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public IEnumerable<T> Search<T>(Enums.Roles roleId, string CampoDescrip, string descripcion= null) where T :  EntityRole
        {
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).Search(roleId, CampoDescrip, descripcion);
        }
        public IEnumerable<T> SearchByExternalID<T>(Enums.Roles RoleID, string CampoDescrip, string ExternalID,string EmpresaID, string RelationType = null, string Descripcion = null) where T : EntityRole
        {
            return new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).SearchByExternalID(RoleID, CampoDescrip, ExternalID, EmpresaID, RelationType, Descripcion);

        }


        /// <summary>
        /// Actualizar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public void Update<T>(T entityRole) where T : EntityRole
        {
            // Update and Delete go through a fresh IO object, so they join whatever transaction
            // the context has at the time of the call.
            new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).Update(entityRole);
        }

        
        /// <summary>
        /// Eliminar con EntityRoleRepository<T> es mucho mas rápido
        /// </summary>
        public void Delete<T>(int entRoleId) where T : EntityRole
        {
            new EntityRoleIO<T>(_dbContext.Connection, _dbContext.Transaction).Delete(entRoleId);
        }

    }

    /// <summary>
    /// Este objeto esta preparado para trabajar con un entityrole especifico
    /// </summary>
    public class EntityRoleRepository<T> : ServiceWithDbContext where T : EntityRole
    {
        private readonly EntityRoleIO<T> entityRoleIO;

        public EntityRoleRepository(DBContext dBContext) : base(dBContext)
        {
            // Base constructor has already received dBContext; this check stops the null
            // dereference on the next line.
            if (dBContext == null)
                throw new ArgumentNullException("dBContext");
            // The transaction is captured now; one begun on the context after construction is not
            // seen by this instance.
            entityRoleIO = new EntityRoleIO<T>(dBContext.Connection, dBContext.Transaction);
        }

        public T Get(int entRoleId, string CampoDescrip)
        {
            return entityRoleIO.Get(entRoleId, CampoDescrip);
        }
        public IEnumerable<T> GetAll(Enums.Roles roleID, string CampoDescrip, IEnumerable<string> Empresas = null)
        {
            return entityRoleIO.GetAll(roleID, CampoDescrip, Empresas);
        }
        public IEnumerable<T> GetByEntityID(int roleID, string entityId, string CampoDescrip)
        {
            return entityRoleIO.GetByEntityID(roleID, entityId, CampoDescrip);
        }
        public string GetEntityID(int EntRoleID)
        {
            return entityRoleIO.GetEntityID(EntRoleID);
        }
        public int GetEntRoleID( Enums.Roles RoleID, string EntityID)
        {
            return entityRoleIO.GetEntRoleID(RoleID, EntityID);
        }
        public IEnumerable<T> GetMany(IEnumerable<int> entRoleIDs, string CampoDescrip)
        {
            return entityRoleIO.GetMany(entRoleIDs, CampoDescrip);
        }
        /// <summary>
        /// Returns the base EntityRole, same as the untyped Insert.
        /// </summary>
        public EntityRole Insert(T entityRole, string user = null)
        {
            return entityRoleIO.Insert(entityRole, user);
        }
        public IEnumerable<T> Search(Enums.Roles roleId, string CampoDescrip, string descripcion = null)
        {
            return entityRoleIO.Search(roleId, CampoDescrip, descripcion);
        }
        public IEnumerable<T> SearchByExternalID(Enums.Roles RoleID, string CampoDescrip, string ExternalID, string EmpresaID, string RelationType = null, string Descripcion = null)
        {
            return entityRoleIO.SearchByExternalID(RoleID, CampoDescrip, ExternalID, EmpresaID, RelationType, Descripcion);

        }
        public void Update(T entityRole)
        {
            entityRoleIO.Update(entityRole);
        }

    }
}
