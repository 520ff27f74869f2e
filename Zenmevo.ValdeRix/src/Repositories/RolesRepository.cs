/*
 * Reads, inserts, updates and deletes roles through RoleIO, and checks role-to-entity links
 * through EntityRoleIO. Both IO objects are built on the connection and transaction of the shared
 * DBContext. Writes of a DynamicRole first rebuild its ConsolidatedXml through Mappers. A plain
 * Role insert is refused when its RoleID already exists, and a delete is refused while any entity
 * still holds the role.
 */
namespace Zenmevo.ValdeRix.Repositories
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;

	using Zenmevo.ValdeRix.Services;
	using Zenmevo.ValdeRix.Util;
	using Zenmevo.Webfeel.IO;
	using Zenmevo.Webfeel.Models;
	using Zenmevo.Webfeel.Models.Entities;
	using Zenmevo.Webfeel;

	public class RolesRepository : ServiceWithDbContext
	{
		private RoleIO roleIO;
		private EntityRoleIO<EntityRole> entityRoleIO;

		public RolesRepository(DBContext dBContext)
			: base(dBContext)
		{
			this.roleIO = new RoleIO(this._dbContext.Connection, this._dbContext.Transaction);
			entityRoleIO = new EntityRoleIO<EntityRole>(_dbContext.Connection, _dbContext.Transaction);
		}

		public IEnumerable<Role> GetAll()
		{
			return this.roleIO.Get();
		}

		public async Task<IEnumerable<Role>> GetAllAsync()
		{
			return await this.roleIO.GetAsync().ConfigureAwait(false);
		}

		public async Task<Role> GetAsync(int roleID)
		{
			return await this.roleIO.GetAsync(roleID).ConfigureAwait(false);
		}

		public async Task<DynamicRole> InsertAsync(DynamicRole rol)
		{
			if (rol == null)
				throw new ArgumentNullException(nameof(rol));
			// ConsolidatedXml is overwritten from the role's current fields before every write, so
			// any value the caller set is discarded.
			rol.ConsolidatedXml = Mappers.DynamicRoleGenerateXML(rol);
			return await this.roleIO.InsertAsync(rol).ConfigureAwait(false);
		}

		public async Task<Role> InsertAsync(Role rol)
		{
			if (rol == null)
				throw new ArgumentNullException(nameof(rol));

			// A non-null result from the RoleID lookup means the ID is taken, and the insert stops
			// with a business error before reaching the store.
			if (await this.roleIO.GetAsync(rol.RoleID).ConfigureAwait(false) != null)
			{
				throw new BusinessException(Textos.IdYaRegistrado);
			}

			return await this.roleIO.InsertAsync(rol).ConfigureAwait(false);
		}

		public async Task<DynamicRole> UpdateAsync(DynamicRole rol)
		{
			if (rol == null)
				throw new ArgumentNullException(nameof(rol));
			rol.ConsolidatedXml = Mappers.DynamicRoleGenerateXML(rol);
			return await this.roleIO.UpdateAsync(rol).ConfigureAwait(false);
		}

		public async Task<Role> UpdateAsync(Role rol)
		{
			if (rol == null)
				throw new ArgumentNullException(nameof(rol));

			return await this.roleIO.UpdateAsync(rol).ConfigureAwait(false);
		}

		public async Task<int> DeleteAsync(int roleID)
		{
			// A roleID of 0 counts as missing and is rejected.
			if (roleID == default(int))
			{
				throw new ArgumentNullException(nameof(roleID));
			}

			// Any entity-role row for this role blocks the delete; only a count of zero lets
			// RoleIO remove it.
			if ((await this.entityRoleIO.GetByRoleIDAsync(roleID).ConfigureAwait(false)).Count > 0)
			{
				throw new BusinessException(Textos.NoSePuedeBorrarRolConEntidadesAsociadas);
			}

			return await this.roleIO.DeleteAsync(roleID).ConfigureAwait(false);
		}
	}	
}
