/*
 * Manages sectors on top of SedeRepository's reception insert and update, with
 * EntityRelationRepository for the links. Creating a sector first inserts it as a reception, then
 * links it to its site through a "sede-sector" relation. Receptions are attached through
 * "sector-recepcion" relations. Deleting is refused while a reception link is still open, and
 * otherwise removes only the site link. Reads come from SectorIO and can be enriched with
 * consultorios from SedeIO.
 */
namespace Zenmevo.ValdeRix.Repositories
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Util;
	using Zenmevo.Webfeel.IO;
	using Zenmevo.Webfeel.Models;
	using Zenmevo.Webfeel;

	/// <summary>
	/// Sectors are stored as receptions with the EspacioFisico role and type SECTOR. Sites use the
	/// Sede role, and they are linked through EntityRelation rows.
	/// </summary>
	public class SectorRepository : ServiceWithDbContext
	{
		private readonly SectorIO _sectorIO;
		private readonly SedeIO _sedeIO;
		/// <summary>
		/// Built on the same DBContext as the IO objects; shared by sector creation, deletion and
		/// the reception link methods.
		/// </summary>
		private readonly EntityRelationRepository _entityRelationRepository;

		public SectorRepository(DBContext dBContext) : base(dBContext)
		{
			this._sectorIO = new SectorIO(this._dbContext.Connection, this._dbContext.Transaction);
			this._sedeIO = new SedeIO(this._dbContext.Connection, this._dbContext.Transaction);
			this._entityRelationRepository = new EntityRelationRepository(dBContext);
		}
		public IEnumerable<EspacioFisicoRecepPuesto> GetSectoresBySedeID(int sedeID, bool incluyeConsultorios, bool useCollate = false)
		{
			IEnumerable<EspacioFisicoRecepPuesto> sectores = this._sectorIO.GetSectoresBySedeID(sedeID, useCollate);

			// The site's consultorio tree is loaded once and merged into the sector tree, which
			// goes sector, then recepción, then especialidad.
			if (incluyeConsultorios)
			{
				var consultorios = this._sedeIO.GetConsultoriosBySede(idSede: sedeID, useCollate: useCollate);
				foreach (EspacioFisicoRecepPuesto sector in sectores)
				{
					foreach (EspacioFisicoRecepPuesto recepcion in sector.Hijos)
					{
						foreach (EspacioFisicoRecepPuesto especialidad in recepcion.Hijos)
						{
							foreach (EspacioFisicoRecepPuesto consultorio in consultorios.Hijos)
							{
								// Nodes are matched by EntRoleID, and a matching especialidad
								// takes that consultorio child's Consultorios list. If several
								// children match, the last one wins.
								if (consultorio.EntRoleID == especialidad.EntRoleID)
								{
									especialidad.Consultorios = consultorio.Consultorios;
								}
							}
						}
					}
				}
			}

			return sectores;
		}

		public EspacioFisicoRecepPuesto GetSectorByEntityID(string entityID, bool useCollate = false)
		{
			return this._sectorIO.GetSectorByEntityID(entityID, useCollate);
		}

		public async Task<EspacioFisicoRecepPuesto> InsertSector(EspacioFisicoRecepPuesto sector, string sedeEntityID)
		{
			if (sector == null || string.IsNullOrEmpty(sedeEntityID))
			{
				throw new ArgumentNullException("Sector y SedeEntityID son requeridos");
			}

			// Role and type are set here whatever the input carries, so every stored sector is an
			// EspacioFisico of type SECTOR.
			sector.RoleID = (int)Enums.Roles.EspacioFisico;
			sector.Tipo = "SECTOR";

			var sedeRepo = new SedeRepository(this._dbContext);
			// The inserted sector's EntityID is needed for the relation below, so the link is
			// written only after this insert returns.
			var sectorCreado = await sedeRepo.InsertRecepcion(sector).ConfigureAwait(false);

			// Crear relación sede-sector
			var relacion = new EntityRelation
			{
				EntityID = sedeEntityID,
				RolID = (int)Enums.Roles.Sede,
				EntityRelatedID = sectorCreado.EntityID,
				RolRelatedID = (int)Enums.Roles.EspacioFisico,
				RelationType = "sede-sector",
				XMLData = "<EntityRelation>\r\n  <ExternalID />\r\n</EntityRelation>",
				DateFrom = sector.DateFrom,
				DateTo = null
			};

			// The link has Sede as the owner role and EspacioFisico as the related role. It starts
			// at the sector's DateFrom and stays open, since DateTo is null.
			this._entityRelationRepository.Insert(relacion);

			return sectorCreado;
		}

		public async Task<EspacioFisicoRecepPuesto> UpdateSector(EspacioFisicoRecepPuesto sector)
		{
			if (sector == null)
			{
				throw new ArgumentNullException(nameof(sector));
			}

			// The same role and type are forced as on insert; the site link is not touched on
			// update.
			sector.RoleID = (int)Enums.Roles.EspacioFisico;
			sector.Tipo = "SECTOR";

			var sedeRepo = new SedeRepository(this._dbContext);
			return await sedeRepo.UpdateRecepcion(sector).ConfigureAwait(false);
		}

		public bool DeleteSector(string sectorEntityID)
		{
			if (string.IsNullOrEmpty(sectorEntityID))
			{
				throw new ArgumentException("SectorEntityID es requerido");
			}

			// Verificar si tiene recepciones asociadas
			var relaciones = this._entityRelationRepository.Get(
				sectorEntityID, 
				(int?)null, 
				null, 
				null, 
				"sector-recepcion");

			// A link still counts when DateTo is null or later than now. For example, a single
			// reception link closed yesterday does not block the delete.
			if (relaciones.Any(r => r.DateTo == null || r.DateTo > DateTime.Now))
			{
				throw new BusinessException("No se puede eliminar el sector porque tiene recepciones vinculadas. Primero desvincule todas las recepciones.");
			}

			// Eliminar relación sede-sector
			var relacionSedeSector = this._entityRelationRepository.Get(
				null, 
				(int?)null, 
				sectorEntityID, 
				null, 
				"sede-sector").FirstOrDefault();

			// Only the first sede-sector relation found is deleted, and the sector entity stays in
			// place. True is returned whether or not a relation existed.
			if (relacionSedeSector != null)
			{
				this._entityRelationRepository.Delete(relacionSedeSector.IdRelation);
			}

			return true;
		}

		/// <summary>
		/// Asigna una recepción existente a un sector
		/// </summary>
		public EntityRelation AsignarRecepcionASector(string sectorEntityID, string recepcionEntityID, DateTime? dateFrom = null)
		{
			if (string.IsNullOrEmpty(sectorEntityID) || string.IsNullOrEmpty(recepcionEntityID))
			{
				throw new ArgumentException("SectorEntityID y RecepcionEntityID son requeridos");
			}

			// Each call inserts a new sector-recepcion relation, with no lookup for an existing
			// one first.
			var relacion = new EntityRelation
			{
				EntityID = sectorEntityID,
				RolID = (int)Enums.Roles.EspacioFisico,
				EntityRelatedID = recepcionEntityID,
				RolRelatedID = (int)Enums.Roles.EspacioFisico,
				RelationType = "sector-recepcion",
				XMLData = "<EntityRelation>\r\n  <ExternalID />\r\n</EntityRelation>",
				DateFrom = dateFrom,
				DateTo = null
			};

			this._entityRelationRepository.Insert(relacion);
			return relacion;
		}

		/// <summary>
		/// Desvincula una recepción de un sector
		/// </summary>
		public bool DesvincularRecepcionDeSector(int idRelation)
		{
			if (idRelation <= 0)
			{
				throw new ArgumentException("IdRelation debe ser mayor a 0");
			}

			// The relation is loaded first, so an unknown ID raises a business error instead of
			// reaching Delete. Any relation type found by this ID is deleted.
			var relacion = this._entityRelationRepository.Get(idRelation);

			if (relacion == null)
			{
				throw new BusinessException("Relación no encontrada");
			}

			this._entityRelationRepository.Delete(relacion.IdRelation);
			return true;
		}
	}
}
