/*
 * Mirrors the specialty repository for Grupo records: each method builds a new GrupoIO on the
 * context's current connection and transaction and forwards to it. Paged reads fold the optional
 * date bounds into one RangoFechas and select the group role and its description column. Insert
 * fills in a missing EntityID and consolidated XML before the entity is written, and Update fills
 * in missing XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.ValdeRix.Repositories
{
	public class GrupoRepository : ServiceWithDbContext
	{
		public GrupoRepository(DBContext dBContext) : base(dBContext)
		{

		}

		public Grupo Get(int entRoleID) =>
			new GrupoIO(_dbContext.Connection, _dbContext.Transaction).Get(entRoleID);

		public IEnumerable<Grupo> GetMany(IEnumerable<string> entityIDs) =>
			new GrupoIO(_dbContext.Connection, _dbContext.Transaction).GetMany(entityIDs);

		public IEnumerable<Grupo> GetAll(IEnumerable<string> empresas = null) =>
			new GrupoIO(_dbContext.Connection, _dbContext.Transaction).GetAll(empresas);

		public IEnumerable<Grupo> Search(string desc) =>
			new GrupoIO(_dbContext.Connection, _dbContext.Transaction).Search(desc);

		/// <summary>
		/// The role constant and the description column looked up for typeof(Grupo) tell the shared
		/// paged query which entity kind to read. desde, hasta and ignoreDate reach it only as one
		/// RangoFechas.
		/// </summary>
		public PagedList<Grupo> GetAll(int start, int limit, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null) =>
			new GrupoIO(_dbContext.Connection, _dbContext.Transaction).GetAll(
				roleID: Enums.Roles.Grupos,
				CampoDescrip: Enums.GetCampoDescripByType(typeof(Grupo)),
				start,
				limit,
				rangoFechas: RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate),
				sort: sort, dir: dir);

		public PagedList<Grupo> Search(int start, int limit, string desc, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null) =>
		new GrupoIO(_dbContext.Connection, _dbContext.Transaction).Search(start, limit, desc, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), sort: sort, dir: dir);

		/// <summary>
		/// ToList makes the result a list before returning, so callers get rows read during this
		/// call.
		/// </summary>
		public IEnumerable<Grupo> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null) =>
				new GrupoIO(_dbContext.Connection, _dbContext.Transaction).SearchByExternalID(ExternalID, EmpresaID, Descripcion).ToList();


		public Grupo Insert(Grupo Grupo, string user = null)
		{
			if (Grupo is null) throw new ArgumentNullException(nameof(Grupo));

			var io = new GrupoIO(_dbContext.Connection, _dbContext.Transaction);
			// Only a null EntityID gets a new GUID; an empty string is kept.
			Grupo.EntityID = Grupo.EntityID ?? Guid.NewGuid().ToString();
			// XML is generated only when none is set, and an existing value is stored unchanged.
			Grupo.ConsolidatedXml = Grupo.ConsolidatedXml ?? Grupo.GenerateConsolidatedXml();

			// The IO result is cast to Grupo, which throws InvalidCastException for any other
			// type.
			return (Grupo)io.Insert(Grupo, user);

		}

		public Grupo Update(Grupo Grupo)
		{
			if (Grupo is null) throw new ArgumentNullException(nameof(Grupo));

			var io = new GrupoIO(_dbContext.Connection, _dbContext.Transaction);
			Grupo.ConsolidatedXml = Grupo.ConsolidatedXml ?? Grupo.GenerateConsolidatedXml();
			io.Update(Grupo);

			// Returns the caller's instance after the write, not a reloaded one.
			return Grupo;

		}
    }
}
