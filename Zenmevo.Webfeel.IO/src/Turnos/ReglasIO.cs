/*
 * Reads and writes rules from ReglasTurnos and keeps a process-wide cache of every rule whose
 * Estado is neither 'H' nor 'M'. The readers Get and GetABM call UpdateCache under syncRoot, which
 * reloads only when the table's MAX(ID) differs from the cached maxID, then filter a copied
 * snapshot in memory. Guardar and Borrar write through SQL and then patch the cache and maxID, so
 * their own inserts do not force a reload. Edits usually mark the old row 'H' and insert a new
 * version whose OriginalID points at the first row of the chain, and GetHistorico reads that chain
 * back. Mensaje, MensajeMostrar, NotificarPaciente and Reglas travel inside XMLData, which Guardar
 * writes and ReadXMLData parses.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Zenmevo.Webfeel.Models.Turnos;
using System.Data;
using Zenmevo.Webfeel.Models.General;
using System.Linq;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.IO.Turnos
{
	public class ReglasIO : IO
	{
		public ReglasIO(IDbConnection connection, IDbTransaction transaction = null)
			: base(connection, transaction)
		{
		}

		/// <summary>
		/// Static, so a single lock guards reglasCache and maxID for every instance in the process.
		/// </summary>
		private static readonly object syncRoot = new object();

		/// <summary>
		/// Null means not loaded. UpdateCache treats null as a reason to reload.
		/// </summary>
		private static HashSet<Regla> reglasCache = null;

		/// <summary>
		/// Highest ID seen in ReglasTurnos when the cache was last brought up to date. Only a
		/// change in this value triggers a reload.
		/// </summary>
		private static int maxID = 0;

		public static void ResetCache()
		{
			lock (syncRoot)
			{
				reglasCache = null;
				maxID = 0;
			}
		}

		/// <summary>
		/// Callers may already hold syncRoot. Monitor locks are reentrant, so the nested lock does
		/// not block. An edit by another process that inserts no row leaves MAX(ID) unchanged and
		/// is not detected.
		/// </summary>
		private void UpdateCache()
		{
			lock (syncRoot)
			{
				var newMaxID = GetMax();
				if (reglasCache == null || maxID != newMaxID)
				{
					maxID = newMaxID;
					LoadCache();
				}
			}
		}

		/// <summary>
		/// Must run under syncRoot, because it first sets reglasCache to null and then replaces it.
		/// </summary>
		private void LoadCache()
		{
			reglasCache = null;

			var query = @"
SELECT
	[ID]
	,[AgendaID]
	,[EfectorID]
	,[EspecialidadID]
	,[SedeID]
	,[EsquemaID]
	,[Ndia]
	,[ReglasTurnos].[DateFrom]
	,[ReglasTurnos].[DateTo]
	--,CAST([XMLData] as VARCHAR(MAX)) AS XMLData
	,XMLData
	,[schema]
	,[OriginalID]
	,[Estado]
	,[Usuario]
	,[Timestamp]
	--      , dbo.valores('SurNames', EREfec.ConsolidatedXML) + ' ' + dbo.valores('Names', EREfec.ConsolidatedXML) AS EfectorDesc
	, Person.SurNames + ' ' + Person.Names AS EfectorDescrip
	, dbo.valores('DESCRIPCION', EREsp.ConsolidatedXML) AS EspecialidadDescrip
	, dbo.valores('DENOMINACION', ERSede.ConsolidatedXML) AS SedeDescrip
	FROM [dbo].[ReglasTurnos]

left join EntityRole as EREfec ON EREfec.RoleID = 200 AND [EfectorID] = EREfec.EntRoleID
left join EntityRole as EREsp ON EREsp.RoleID = 997 AND [EspecialidadID] = EREsp.EntRoleID
left join EntityRole as ERSede ON ERSede.RoleID = 994 AND  [SedeID] = ERSede.EntRoleID
left join Person on EREfec.EntityID = Person.EntityID  

WHERE Estado <> 'H' AND Estado <> 'M' -- omitimos los registros históricos y los que quedaron afuera por migración 
 ";

			// Historical ('H') and migrated-out ('M') rows are excluded, so the cache holds the
			// active version of each rule plus non-active states such as 'B'.
			reglasCache = new HashSet<Regla>(DapperIO.Query<Regla>(_connection, query, null, _transaction, true));

			foreach (var regla in reglasCache)
			{
				ReadXMLData(regla);
			}
		}

		/// <summary>
		/// Reads the Regla element that Guardar writes. The bare catch means malformed XML or JSON
		/// stops parsing at the failing step: fields read before that step keep their values and
		/// later fields stay unset.
		/// </summary>
		private void ReadXMLData(Regla regla)
		{
			if (regla.XMLData != null)
			{
				try
				{
					var root = regla.XMLData.Element("Regla");
					if (root != null)
					{
						if (root.Element("Mensaje") != null && root.Element("Mensaje").FirstNode != null)
						{
							regla.Mensaje = ((XText)(root.Element("Mensaje").FirstNode)).Value;
						}

						if (root.Element("MensajeMostrar") != null && root.Element("MensajeMostrar").FirstNode != null)
						{
							// Only the exact text "true" counts as true, which matches what
							// Guardar writes.
							regla.MensajeMostrar = ((XText)(root.Element("MensajeMostrar").FirstNode)).Value == "true";
						}

						if (root.Element("NotificarPaciente") != null && root.Element("NotificarPaciente").FirstNode != null)
						{
							regla.NotificarPaciente = ((XText)(root.Element("NotificarPaciente").FirstNode)).Value == "true";
						}

						if (root.Element("Reglas") != null)
						{
							var json = ((XText)(root.Element("Reglas").FirstNode)).Value;
							regla.Reglas = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// ID is the root of a chain. Every version Guardar or Borrar retires carries that root in
		/// OriginalID, so this returns the superseded versions oldest first. It reads the database
		/// directly and does not use the cache.
		/// </summary>
		public IEnumerable<Regla> GetHistorico(int ID)
		{
			var query = @"
SELECT
	[ID]
	,[AgendaID]
	,[EfectorID]
	,[EspecialidadID]
	,[SedeID]
	,[EsquemaID]
	,[Ndia]
	,[ReglasTurnos].[DateFrom]
	,[ReglasTurnos].[DateTo]
	--,CAST([XMLData] as VARCHAR(MAX)) AS XMLData
	,XMLData
	,[schema]
	,[OriginalID]
	,[Estado]
	,[Usuario]
	,[Timestamp]
	--      , dbo.valores('SurNames', EREfec.ConsolidatedXML) + ' ' + dbo.valores('Names', EREfec.ConsolidatedXML) AS EfectorDesc
	, Person.SurNames + ' ' + Person.Names AS EfectorDescrip
	, dbo.valores('DESCRIPCION', EREsp.ConsolidatedXML) AS EspecialidadDescrip
	, dbo.valores('DENOMINACION', ERSede.ConsolidatedXML) AS SedeDescrip
	FROM [dbo].[ReglasTurnos]

left join EntityRole as EREfec ON EREfec.RoleID = 200 AND [EfectorID] = EREfec.EntRoleID
left join EntityRole as EREsp ON EREsp.RoleID = 997 AND [EspecialidadID] = EREsp.EntRoleID
left join EntityRole as ERSede ON ERSede.RoleID = 994 AND  [SedeID] = ERSede.EntRoleID
left join Person on EREfec.EntityID = Person.EntityID  

WHERE 
Estado = 'H'
AND OriginalID = @reglaID
Order by Timestamp asc
 ";

			var parameters = new
			{
				reglaID = ID
			};

			var reglas = DapperIO.Query<Regla>(_connection, query, parameters, _transaction, true);

			foreach (var regla in reglas)
			{
				ReadXMLData(regla);
			}

			return reglas;
		}

		/// <summary> Hay que tener en cuenta que si pasamos 0 en EfectorID, traemos las reglas aplicables para todos los efectores. Lo mismo para <see cref="especialidad"/> </summary>
		/// <returns>Lista de reglas aplicables para el efector y la especialidad especificados</returns>
		public List<Regla> Get(int? efector = null, int? especialidad = null, List<int> sedes = null, DateTime? fechaDesde = null, DateTime? fechaHasta = null, bool incluirInactivas = false)
		{
			// A null or non-positive argument leaves its list empty, and the list overload then
			// applies no filter on that field.
			var EfectorIDs = new List<int>();
			var EspecialidadIDs = new List<int>();

			// filtramos las reglas que aplican para todas las especialidades y/o efectores
			if (efector != null && efector > 0) EfectorIDs.Add(efector.Value);
			if (especialidad != null && especialidad > 0) EspecialidadIDs.Add(especialidad.Value);

			return Get(EfectorIDs, EspecialidadIDs, sedes, fechaDesde, fechaHasta, incluirInactivas);
		}

		/// <summary> Hay que tener en cuenta que si pasamos 0 en EfectorID, traemos las reglas aplicables para todos los efectores. Lo mismo para <see cref="especialidad"/> </summary>
		/// <returns>Lista de reglas aplicables para el efector y la especialidad especificados</returns>
		public List<Regla> Get(List<int> EfectorIDs = null, List<int> EspecialidadIDs = null, List<int> SedeIDs = null, DateTime? fechaDesde = null, DateTime? fechaHasta = null, bool incluirInactivas = false)
		{

			IEnumerable<Regla> reglas = null;

			// The filters below read a snapshot taken under the lock, so concurrent Guardar or
			// Borrar cannot change it during enumeration.
			lock (syncRoot)
			{
				// Bring the cache up to date and copy it while holding the lock. The filters below
				// then run without the lock.
				UpdateCache();

				reglas = reglasCache.ToList();
			}

			if (EfectorIDs != null && EfectorIDs.Count > 0)
			{
				// filtramos las reglas que aplican para todos los efectores
				reglas = reglas.Where(r => r.EfectorID == 0 || EfectorIDs.Contains(r.EfectorID));
			}

			if (EspecialidadIDs != null && EspecialidadIDs.Count > 0)
			{
				// filtramos las reglas que aplican para todas las especialidades
				reglas = reglas.Where(r => r.EspecialidadID == 0 || EspecialidadIDs.Contains(r.EspecialidadID));
			}

			if (SedeIDs != null && SedeIDs.Count > 0)
			{
				// filtramos las reglas que aplican para todas las sedes
				reglas = reglas.Where(r => r.SedeID == 0 || SedeIDs.Contains(r.SedeID));
			}

			// descartamos las reglas inactivas por default
			if (!incluirInactivas)
			{
				// Only 'A' counts as active. 'B' rows and any other states are dropped unless
				// incluirInactivas is true.
				reglas = reglas.Where(r => r.Estado == "A");
			}

			if (fechaDesde != null)
			{
				// These two filters together keep rules whose validity range overlaps [fechaDesde,
				// fechaHasta]. A null DateFrom or DateTo is an open end.
				reglas = reglas.Where(r => r.DateTo == null || (r.DateTo >= fechaDesde));
			}

			if (fechaHasta != null)
			{
				reglas = reglas.Where(r => r.DateFrom == null || (r.DateFrom <= fechaHasta));
			}

			return reglas.ToList();
		}

		/// <summary>
		/// Listing for administration screens. Unlike Get, ID filters here match exactly, so a rule
		/// with 0 is not a wildcard, and an empty but non-null list returns no rules.
		/// </summary>
		public PagedList<Regla> GetABM(List<int> EfectorIDs = null, List<int> EspecialidadIDs = null, List<int> SedeIDs = null, DateTime? fechaDesde = null, DateTime? fechaHasta = null, bool incluirInactivas = false, string schema = null,
			int? start = null, int? limit = null, string sort = null, string dir = null, string mensajeDescrip = null)
		{
			var list = new PagedList<Regla>();
			IEnumerable<Regla> reglas = null;

			lock (syncRoot)
			{
				UpdateCache();

				reglas = reglasCache.ToList();
			}


			if (EfectorIDs != null)
			{
				// filtramos las reglas que aplican para todos los efectores
				reglas = reglas.Where(r => EfectorIDs.Contains(r.EfectorID));
			}

			if (EspecialidadIDs != null)
			{
				// filtramos las reglas que aplican para todas las especialidades
				reglas = reglas.Where(r => EspecialidadIDs.Contains(r.EspecialidadID));
			}

			if (SedeIDs != null)
			{
				// filtramos las reglas que aplican para todas las sedes
				reglas = reglas.Where(r => SedeIDs.Contains(r.SedeID));
			}

			// descartamos las reglas inactivas por default
			if (!incluirInactivas)
			{
				reglas = reglas.Where(r => r.Estado == "A");
			}

			if (schema != null)
			{
				reglas = reglas.Where(r => r.Schema == schema);
			}
			else
			{
				// With no schema argument, only rules whose Schema is null are listed.
				reglas = reglas.Where(r => r.Schema == null);
			}

			if (fechaDesde != null)
			{
				reglas = reglas.Where(r => r.DateTo == null || (r.DateTo >= fechaDesde));
			}

			if (fechaHasta != null)
			{
				reglas = reglas.Where(r => r.DateFrom == null || (r.DateFrom <= fechaHasta));
			}

			if (!string.IsNullOrWhiteSpace(mensajeDescrip))
			{
				// Case-insensitive substring search on Mensaje. Rules with no Mensaje never match.
				reglas = reglas.Where(r => r.Mensaje != null && r.Mensaje.ToLower().Contains(mensajeDescrip.ToLower()));
			}

			// Counted after filtering but before paging, so Total is the full number of matches.
			list.Total = reglas.Count();

			// An unknown or null sort keeps the snapshot order. Any dir other than "ASC" sorts
			// descending, and "JSONData" sorts by Mensaje.
			switch (sort)
			{
				case "Desde":
					reglas = dir == "ASC" ? reglas.OrderBy(r => r.DateFrom) : reglas.OrderByDescending(r => r.DateFrom);
					break;
				case "Hasta":
					reglas = dir == "ASC" ? reglas.OrderBy(r => r.DateTo) : reglas.OrderByDescending(r => r.DateTo);
					break;
				case "EfectorDesc":
					reglas = dir == "ASC" ? reglas.OrderBy(r => r.EfectorDescrip) : reglas.OrderByDescending(r => r.EfectorDescrip);
					break;
				case "EspecialidadDesc":
					reglas = dir == "ASC" ? reglas.OrderBy(r => r.EspecialidadDescrip) : reglas.OrderByDescending(r => r.EspecialidadDescrip);
					break;
				case "SedeDesc":
					reglas = dir == "ASC" ? reglas.OrderBy(r => r.SedeDescrip) : reglas.OrderByDescending(r => r.SedeDescrip);
					break;
				case "JSONData":
					reglas = dir == "ASC" ? reglas.OrderBy(r => r.Mensaje) : reglas.OrderByDescending(r => r.Mensaje);
					break;
			}

			if (start != null)
			{
				// start is a 1-based page number and limit is required alongside it. For example,
				// start 3 with limit 20 skips 40 rows and takes 20.
				reglas = reglas.Skip((start.Value - 1) * limit.Value).Take(limit.Value);
			}

			list.Items = reglas.ToList();

			return list;
		}

		/// <summary>
		/// Bypasses the cache and does not call ReadXMLData, unlike the other readers.
		/// </summary>
		public Regla Get(int id)
		{
			var query = "SELECT * FROM ReglasTurnos WHERE ID = @id";

			return DapperIO.QuerySingle<Regla>(_connection, query, new { id }, _transaction);
		}

		private int GetMax()
		{
			return DapperIO.ExecuteScalar<int>(_connection, "SELECT MAX(ID) From [ReglasTurnos]", null, _transaction);
		}

		/// <summary>
		/// One batch finds the chain root (OriginalID, or the row's own ID if it has none), marks
		/// the row 'H', and inserts a copy in state 'B' stamped with the user and time. The batch
		/// returns the copy's ID.
		/// </summary>
		public void Borrar(int ID, string user, bool procesoExterno = false)
		{
			string script = @"
DECLARE @ori AS int;

SELECT @ori = CASE WHEN OriginalID IS NULL THEN ID
ELSE OriginalID END
FROM [ReglasTurnos]
WHERE ID = @ID;

UPDATE [dbo].[ReglasTurnos] 
SET Estado = 'H'
WHERE ID = @ID;

INSERT INTO [dbo].[ReglasTurnos]
([AgendaID],[EfectorID],[EspecialidadID],[SedeID],[EsquemaID],[Ndia],[DateFrom]
,[DateTo],[XMLData],[schema],[OriginalID],[Estado],[Usuario],[Timestamp])

(
SELECT 
[AgendaID],[EfectorID],[EspecialidadID],[SedeID],[EsquemaID],[Ndia],[DateFrom]
,[DateTo],[XMLData],[schema],@ori,'B',@Usuario,GETDATE()
FROM [dbo].[ReglasTurnos]
WHERE ID = @ID
)

Select cast(scope_identity() as int);
";

			var parameters = new
			{
				Usuario = user,
				ID = ID
			};

			int id = DapperIO.ExecuteScalar<int>(_connection, script, parameters, _transaction);

			lock (syncRoot)
			{
				// The new 'B' row is not added to the cache. Setting maxID to its ID keeps the
				// next UpdateCache from reloading, so that row appears only after some later
				// reload.
				reglasCache?.RemoveWhere(r => r.ID == ID);
				maxID = id;
			}
		}

		/// <summary>
		/// Saves in one of three ways: a new rule is inserted, an existing rule with
		/// guardarHistorico is versioned by marking the old row 'H' and inserting a new one, and an
		/// existing rule without guardarHistorico is overwritten in place.
		/// </summary>
		public Regla Guardar(Regla regla, bool procesoExterno = false, bool guardarHistorico = true)
		{
			// Rules must name a sede. The readers still treat SedeID 0 as a wildcard for rows
			// already stored.
			if (regla.SedeID == 0)
				throw new BusinessException("No se permiten reglas sin especificar sede");

			bool nueva = regla.ID == 0;

			UpdateCache();

			string script;

			Regla actual = new Regla();

			if (!nueva)
			{
				// No se puede usar GET porque solo trae reglas activas (incluirInactivas == false por default) y esa ya puede estar inactiva
				lock (syncRoot)
					actual = reglasCache.FirstOrDefault(r => r.ID == regla.ID);

				if (actual == null)
					throw new Exception("No se encuentra la regla especificada");

				if (guardarHistorico)
				{
					script = @"		

-- Pasamos las instancias anteriores a Estado = 'H' (histórico)
UPDATE [dbo].[ReglasTurnos]
SET Estado = 'H' WHERE ID = @ID;

INSERT INTO [dbo].[ReglasTurnos]
([EfectorID],[EspecialidadID],[SedeID],[DateFrom],[DateTo],[XMLData], [OriginalID], [Estado], [Usuario], [Timestamp], [schema])
VALUES (@EfectorID, @EspecialidadID, @SedeID, @DateFrom, @DateTo, @XMLData, @OriginalID, @Estado, @Usuario, GETDATE(), @Schema)

Select cast(scope_identity() as int);
";
				}
				else
				{
					script = @"
UPDATE [dbo].[ReglasTurnos]
SET [EfectorID] = @EfectorID, [EspecialidadID] = @EspecialidadID, [SedeID] = @SedeID, [DateFrom] = @DateFrom, [DateTo] = @DateTo, 
[XMLData] = @XMLData, [OriginalID] = @OriginalID, [Estado] = @Estado, [Usuario] = @Usuario, [Timestamp] = GETDATE(), [schema] = @Schema
WHERE ID = @ID
";
				}
			}
			else
			{
				script = @"
INSERT INTO [dbo].[ReglasTurnos]
([EfectorID],[EspecialidadID],[SedeID],[DateFrom],[DateTo],[XMLData], [Estado], [Usuario], [Timestamp], [schema])
VALUES (@EfectorID, @EspecialidadID, @SedeID, @DateFrom, @DateTo, @XMLData, @Estado, @Usuario, GETDATE(), @Schema)

Select cast(scope_identity() as int);
";
			}

			var parameters = new
			{
				regla.ID,
				OriginalID = !nueva && guardarHistorico ? (regla.OriginalID ?? regla.ID) : regla.OriginalID,
				regla.Estado,
				regla.EfectorID,
				regla.EspecialidadID,
				regla.SedeID,
				regla.DateFrom,
				regla.DateTo,
				Schema = regla.Schema,
				XMLData = @"<Regla><Mensaje>" + System.Security.SecurityElement.Escape(regla.Mensaje) + "</Mensaje><MensajeMostrar>" + (regla.MensajeMostrar == true ? "true" : "false") + "</MensajeMostrar>" +
					"<NotificarPaciente>" + (regla.NotificarPaciente == true ? "true" : "false") + "</NotificarPaciente>" +
					"<Reglas>" + System.Security.SecurityElement.Escape(JsonConvert.SerializeObject(regla.Reglas)) + "</Reglas>" +
					"</Regla>",
				Usuario = regla.Usuario
			};

			// For an in-place update the batch selects nothing, and id is not used below.
			var id = DapperIO.ExecuteScalar<int>(_connection, script, parameters, _transaction);

			// si es nueva o se pasa el parámetro guardarHistorico lo actualizamos con el último ID insertado
			if (nueva || guardarHistorico)
			{
				if (!nueva)
					regla.OriginalID = parameters.OriginalID;
				// The caller's object takes on the new row's ID. maxID follows it so that this
				// insert does not trigger a full reload.
				regla.ID = id;
				maxID = id;
			}

			// Must run after the ID update and before the cache insert, so the cached object
			// carries its description fields.
			TraeDescrips(regla, actual);

			lock (syncRoot)
			{
				if (!nueva)
				{
					// en .NET 4.0 hashset.Remove(item) no busca por hashcode, en .NET 4.5 si. Mejor nos aseguramos.
					reglasCache.Remove(actual);
					// The cache now holds the new version in place of the old one, including when
					// the old one was retired to 'H'.
					reglasCache.Add(regla);
				}
				else
				{
					reglasCache.Add(regla);
				}
			}

			return regla;
		}

		/// <summary>
		/// Copies the description of each of efector, especialidad and sede from the previous
		/// version when that ID did not change. Otherwise it looks the description up through the
		/// related IO class. A field whose ID is not positive is left as it is.
		/// </summary>
		private void TraeDescrips(Regla regla, Regla reglaOriginal)
		{
			if (regla.EfectorID > 0)
			{
				if (reglaOriginal != null && regla.EfectorID == reglaOriginal.EfectorID)
				{
					regla.EfectorDescrip = reglaOriginal.EfectorDescrip;
				}
				else
				{
					var agtio = new AgendableIO(_connection, _transaction);
					var efector = agtio.Get(regla.EfectorID);

					regla.EfectorDescrip = efector?.FullName;
				}
			}

			if (regla.EspecialidadID > 0)
			{
				if (reglaOriginal != null && regla.EspecialidadID == reglaOriginal.EspecialidadID)
				{
					regla.EspecialidadDescrip = reglaOriginal.EspecialidadDescrip;
				}
				else
				{
					var espio = new EspecialidadIO(_connection, _transaction);
					var espc = espio.Get(regla.EspecialidadID);

					regla.EspecialidadDescrip = espc?.Description;
				}
			}

			if (regla.SedeID > 0)
			{
				if (reglaOriginal != null && regla.SedeID == reglaOriginal.SedeID)
				{
					regla.SedeDescrip = reglaOriginal.SedeDescrip;
				}
				else
				{
					var sedeio = new SedeIO(_connection, _transaction);
					var sede = sedeio.Get(regla.SedeID);

					regla.SedeDescrip = sede?.Description;
				}
			}
		}
	}
}
