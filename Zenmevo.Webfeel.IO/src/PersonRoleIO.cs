/*
 * Reads and writes person-role rows. Each query method builds a WHERE clause, and sometimes a
 * JOIN, then hands it to HaceGet or HaceGetAsync. Those two wrap it in one shared SELECT over
 * EntityRole joined to Person and map the rows to T through DapperIO. Company filters go through
 * EntityRelation rows with RolID 995, and external identifiers are read from the XMLDataNew column
 * of EntityRelation. The insert methods write Entity and Person rows for a new person and
 * EntityRole rows for a role, and copy the generated keys back into the objects passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Xml.Linq;

using Dapper;

using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.IO
{
	 public class PersonRoleIO<T>: IO
		  where T:PersonRole
	 {
		  /// <summary>
		  /// The connection and optional transaction go to the base class, and every query and
		  /// insert below passes them on to DapperIO.
		  /// </summary>
		  public PersonRoleIO(IDbConnection connection, IDbTransaction transaction = null)
				: base(connection, transaction) { }

		  /// <summary>
		  /// useCollate applies the Modern_Spanish_CI_AS collation to the EntityID comparison.
		  /// Setting conConsolidatedXML to false drops that column from the SELECT.
		  /// </summary>
		  public IEnumerable<T> GetAll(Roles RoleID, IEnumerable<string> Empresas = null, bool conConsolidatedXML = true, bool useCollate = false)
		  {
				string where = "Where EntityRole.RoleID = @RoleID";
				// A null company list, or one holding "*", leaves the filter off and returns every
				// person in the role. Otherwise only people related to one of the listed
				// companies, through an EntityRelation row with RolID 995 for this role, are kept.
				if(Empresas != null && !Empresas.Contains("*"))
				{
					 where = $"{where} AND EntityRole.EntityID {(useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")}IN (SELECT EntityRelatedID FROM EntityRelation WHERE RolID = 995 AND RolRelatedID = @RoleID AND EntityID IN @Empresas)";
				}
				return HaceGet(where: where, param: new { RoleID, Empresas }, conConsolidatedXML: conConsolidatedXML);
		  }

		  /// <summary>
		  /// Uses the same company filter as GetAll, but has no collation option, and
		  /// ConsolidatedXML is always selected.
		  /// </summary>
		  public async Task<IEnumerable<T>> GetAllAsync(Roles RoleID, IEnumerable<string> Empresas = null)
		  {
				string where = "Where EntityRole.RoleID = @RoleID";
				if (Empresas != null && !Empresas.Contains("*"))
				{
					 where = $"{where} AND EntityRole.EntityID IN (SELECT EntityRelatedID FROM EntityRelation WHERE RolID = 995 AND RolRelatedID = @RoleID AND EntityID IN @Empresas)";
				}
				return await HaceGetAsync(where: where, param: new { RoleID, Empresas }).ConfigureAwait(false);
		  }

		  public T Get(int EntRoleID)
		  {
				// Returns the default for T (null for a class) when no row has that key.
				return HaceGet(where: "Where EntityRole.EntRoleID = @EntRoleID", param: new { EntRoleID }).FirstOrDefault();
		  }

		  public IEnumerable<T> GetMany(IEnumerable<int> EntRoleIDs, bool conConsolidatedXML = true, int? RoleID = null)
		  {
				// An empty list returns an empty result without querying the database. A null list
				// throws from Any.
				if (EntRoleIDs.Any())
				{
					 // The integer keys are written straight into the SQL, so [3, 7] becomes
					 // IN(3,7) and no parameter object is needed.
					 string where = $"Where EntityRole.EntRoleID IN({string.Join(",", EntRoleIDs)})";
					 // When RoleID is given, it is also inlined as a number.
					 if (RoleID.HasValue)
					 {
						  where += $" AND EntityRole.RoleID = {RoleID}";
					 }
					 return HaceGet(where: where, param: null, conConsolidatedXML: conConsolidatedXML);
				}
				else
					 return new List<T>();
		  }

		  public IEnumerable<T> GetMany(IEnumerable<string> EntityIDs, bool conConsolidatedXML = true, int? RoleID = null)
		  {
				// Unlike the integer overload, the string IDs are passed as a parameter and
				// expanded by Dapper for IN @EntityIDs.
				if (EntityIDs.Any())
				{
					 string where = "Where EntityRole.EntityID IN @EntityIDs";
					 if (RoleID.HasValue)
					 {
						  where += $" AND EntityRole.RoleID = {RoleID}";
					 }
					 return HaceGet(where: where, param: new { EntityIDs }, conConsolidatedXML: conConsolidatedXML);
				}
				else
					 return new List<T>();
		  }

		  public T Get(string EntityID, Roles RoleID)
		  {
				// If the person holds the role in more than one row, only the first row returned
				// is kept.
				return HaceGet(where: $"Where EntityRole.EntityID = @EntityID and EntityRole.RoleID = @RoleID", param: new { EntityID, RoleID }).FirstOrDefault();
		  }

		  public T Get(string EntityID, IEnumerable<Roles> Roles)
		  {
				// With several roles listed, only the first row returned is kept. Which role that
				// row carries does not follow the order of Roles.
				return HaceGet(where: $"Where EntityRole.EntityID = @EntityID and EntityRole.RoleID in @Roles", param: new { EntityID, Roles }).FirstOrDefault();
		  }

		  public IEnumerable<T> Search(Roles RoleID, string Apellido, IEnumerable<string> Empresas = null)
		  {
				// Wraps the single role in a list and delegates to the multi-role overload.
				return this.Search(new List<Roles>() { RoleID }, Apellido, Empresas);
		  }

		  public IEnumerable<T> Search(IEnumerable<Roles> RoleIDs, string Apellido, IEnumerable<string> Empresas = null)
		  {
				string join = "";
				// Follows the same null-or-"*" rule as GetAll. The DISTINCT subquery keeps each
				// person-role to one row even when several of the listed companies relate to it.
				if (Empresas != null && !Empresas.Contains("*"))
				{
					 join = "INNER JOIN (SELECT DISTINCT EntityRelatedID, RolRelatedID FROM EntityRelation WHERE RolID = 995 AND EntityID IN @Empresas) ER ON ER.EntityRelatedID = EntityRole.EntityID AND ER.RolRelatedID = EntityRole.RoleID";
				}

				string where = "WHERE EntityRole.RoleID in @RoleIDs";

				// A blank surname skips the name filter, so everyone holding the roles is
				// returned.
				if (!string.IsNullOrWhiteSpace(Apellido))
				{
					 // Appending % turns the LIKE into a prefix match on FullTextSearch: "gar"
					 // becomes "gar%", while "gar%" is left unchanged.
					 if (Apellido.Last() != '%')
					 {
						  Apellido += "%";
					 }
					 where += " AND Person.FullTextSearch like @Apellido";
				}
				return HaceGet(where: where, param: new { RoleIDs, Apellido, Empresas }, join: join);
		  }


		  public IEnumerable<T> SearchByExternalID(Roles RoleID, string ExternalID, string EmpresaID, string NombreApellido = null, Roles RoleRelatedID = Roles.SistemaExterno)
		  {
				// Wraps the single role in a list and delegates to the multi-role overload.
				return this.SearchByExternalID(new List<Roles>() { RoleID }, ExternalID, EmpresaID, NombreApellido, RoleRelatedID);
		  }

		  public IEnumerable<T> SearchByExternalIDLegacy(Roles RoleID, string ExternalID, string EmpresaID, string NombreApellido = null, Roles RoleRelatedID = Roles.SistemaExterno, IEnumerable<int> RolRelatedIDs = null)
		  {
				return this.SearchByExternalIDLegacy(new List<Roles>() { RoleID }, ExternalID, EmpresaID, NombreApellido, RolRelatedIDs);
		  }

		  public IEnumerable<T> SearchByExternalID(IEnumerable<Roles> RoleIDs, string ExternalID, string EmpresaID, string ApellidoNombre = null, Roles RoleRelatedID = Roles.SistemaExterno)
		  {
				// The inner join yields one row per matching relation, so a person matched by two
				// such relations appears twice.
				string join = " inner join EntityRelation on EntityRole.EntityID = EntityRelation.EntityRelatedID ";
				// Keeps only relations of type RoleRelatedID from company EmpresaID that are
				// active now, where a null DateFrom or DateTo counts as open. The relation's
				// XMLDataNew must also hold an ExternalID text equal to ExternalID.
				string where = $@" 
WHERE EntityRole.RoleID in @RoleIDs
and EntityRelation.RolID = @RoleRelatedID
and EntityRelation.RolRelatedID in @RoleIDs
and EntityRelation.EntityID = @EmpresaID
and (EntityRelation.DateFrom is null OR EntityRelation.DateFrom <= GETDATE())
and (EntityRelation.DateTo is null OR EntityRelation.DateTo >= GETDATE())
and XMLDataNew.value('(/EntityRelation/ExternalID/text())[1]', 'varchar(100)') = @ExternalID
";

				// Applies the same prefix-match rule as Search to the name filter.
				if (!string.IsNullOrWhiteSpace(ApellidoNombre))
				{
					 if (ApellidoNombre.Last() != '%')
					 {
						  ApellidoNombre += "%";
					 }
					 where += " AND Person.FullTextSearch like @ApellidoNombre";
				}

				return HaceGet(where: where, param: new { RoleIDs, ExternalID, EmpresaID, ApellidoNombre, RoleRelatedID }, join: join);
		  }


		  public IEnumerable<T> SearchByExternalIDLegacy(IEnumerable<Roles> RoleIDs, string ExternalID, string EmpresaID, string ApellidoNombre = null, IEnumerable<int> RolRelatedIDs = null)
		  {
				string join = " inner join EntityRelation on EntityRole.EntityID = EntityRelation.EntityRelatedID ";
				// Works like SearchByExternalID, except that the RolID of the relation is not
				// fixed to one value.
				string where = $@" 
WHERE EntityRole.RoleID in @RoleIDs
and EntityRelation.RolRelatedID in @RoleIDs
and EntityRelation.EntityID = @EmpresaID
and (EntityRelation.DateFrom is null OR EntityRelation.DateFrom <= GETDATE())
and (EntityRelation.DateTo is null OR EntityRelation.DateTo >= GETDATE())
and XMLDataNew.value('(/EntityRelation/ExternalID/text())[1]', 'varchar(100)') = @ExternalID
";

				// RolID is restricted only when RolRelatedIDs has entries. A null or empty list
				// accepts relations with any RolID.
				if (RolRelatedIDs != null && RolRelatedIDs.Any())
				{
					 where += $" and EntityRelation.RolID in @RolRelatedIDs ";
				}

				if (!string.IsNullOrWhiteSpace(ApellidoNombre))
				{
					 if (ApellidoNombre.Last() != '%')
					 {
						  ApellidoNombre += "%";
					 }
					 where += " AND Person.FullTextSearch like @ApellidoNombre";
				}

				return HaceGet(where: where, param: new { RoleIDs, ExternalID, EmpresaID, ApellidoNombre, RolRelatedIDs }, join: join);
		  }

		  public IEnumerable<T> GetRoles(string EntityID, DateTime? dateFrom = null, DateTime? dateTo = null)
		  {
				// The date filters keep roles whose period overlaps the span from dateFrom to
				// dateTo. A role ending before dateFrom or starting after dateTo is dropped, and a
				// null bound on either side is treated as open.
				string where = "Where EntityRole.EntityID = @EntityID";
				if (dateFrom != null)
				{
					 where = $"{where} AND (EntityRole.DateTo is null OR EntityRole.DateTo >= @dateFrom)";
				}
				if (dateTo != null)
				{
					 where = $"{where} AND (EntityRole.DateFrom is null OR EntityRole.DateFrom <= @dateTo)";
				}
				return HaceGet(where: where, param: new { EntityID, dateFrom, dateTo });
		  }

		  /// <summary>
		  /// Wraps the caller's WHERE and JOIN in the shared SELECT. Both are inserted verbatim, so
		  /// the where text must begin with the WHERE keyword.
		  /// </summary>
		  private IEnumerable<T> HaceGet(string where, object param, string join = null, bool conConsolidatedXML = true)
		  {
				join = join ?? "";
				var addConsolidatedXML = conConsolidatedXML ? ", EntityRole.ConsolidatedXML " : "";

				// The ", " + Names suffix is stripped from SurNames, so a stored "A, B" with Names
				// "B" becomes "A". A DOB that SQL Server cannot read as a date comes back as
				// 1800-01-01 instead of failing the cast. Sex is aliased Sexo to match the model.
				var query = $@"
SELECT        
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
{addConsolidatedXML}
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, Person.Names
, replace( Person.SurNames, ', ' + Person.Names, '') SurNames
, case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
, Person.DOD
, Person.Sex Sexo

FROM EntityRole 
INNER JOIN Person ON EntityRole.EntityID = Person.EntityID
{join}
{@where}
ORDER BY SurNames, Names";

				return DapperIO.Query<T>(_connection, query, param, _transaction, true);
		  }

		  /// <summary>
		  /// Async counterpart of HaceGet, with no option to leave out ConsolidatedXML.
		  /// </summary>
		  private async Task<IEnumerable<T>> HaceGetAsync(string where, object param, string join = null)
		  {
				join = join ?? "";

				var query = $@"
SELECT        
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
, EntityRole.ConsolidatedXML
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, Person.Names
, replace( Person.SurNames, ', ' + Person.Names, '') SurNames
, case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
, Person.DOD
, Person.Sex Sexo

FROM EntityRole 
INNER JOIN Person ON EntityRole.EntityID = Person.EntityID
{join}
{@where}
ORDER BY SurNames, Names";

				return await DapperIO.QueryAsync<T>(_connection, query, param, _transaction).ConfigureAwait(false);
		  }

		  public IPerson InsertPerson(IPerson person, string user = null)
		  {
				// Names may be null and is then stored as empty. SurNames is uppercased without a
				// null check, so it must not be null.
				if (person == null)
				{
					 throw new ArgumentNullException(nameof(person));
				}
				// One batch inserts the Entity row first and then the Person row that shares its
				// EntityID. Both take part in the transaction when one is set.
				string query =
					 @"
INSERT INTO [dbo].[Entity]
           ([EntityID] ,[CreationDate] ,[CreatedBy] ,[ConsolidatedXML])
     VALUES
           (@EntityID, GETDATE(), @User, @ConsolidatedXML)

INSERT INTO [dbo].[Person]
           ([EntityID],[Names],[FatherSurname],[SurNames],[MotherSurname],[DOB],[DOD],[Sex])
     VALUES
           (@EntityID, @Names, NULL, @SurNames, NULL, @DOB, NULL, @Sexo)
";
				// A new uppercase GUID is assigned before the insert, so the caller's object
				// carries the new EntityID on return.
				person.EntityID = Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
				// The Person columns get the uppercased names, while the ConsolidatedXML copy
				// keeps the caller's casing and writes DOB in the sortable "s" format.
				DapperIO.Execute(_connection,
					 query,
					 new
					 {
						  User = user,
						  Names = (person.Names??"").ToUpper(CultureInfo.InvariantCulture),
						  SurNames = person.SurNames.ToUpper(CultureInfo.InvariantCulture),
						  person.EntityID,
						  person.DOB,
						  person.Sexo,
						  ConsolidatedXML = new XElement("Person",
								new XElement("SurNames", person.SurNames),
								new XElement("Names", person.Names),
								new XElement("DOB", person.DOB.ToString("s", CultureInfo.InvariantCulture)),
								new XElement("Sex", person.Sexo)
						  ).ToString()
					 }, _transaction);
				return person;
		  }

		  public PersonRole InsertRole(PersonRole personRole)
		  {
				if (personRole == null)
				{
					 throw new ArgumentNullException(nameof(personRole));
				}
				// Dapper binds the parameters from the properties of personRole by name. The
				// trailing SELECT returns the identity value just generated in this scope.
				string query =
					 @"
INSERT INTO [dbo].[EntityRole]
           ([EntityID]
           ,[RoleID]
           ,[ConsolidatedXML]
           ,[Order]
           ,[dateFrom]
           ,[dateTo])
     VALUES
          (@EntityID
           ,@RoleID
           ,@ConsolidatedXML
           ,@Order
           ,@dateFrom
           ,@dateTo)

SELECT CAST(scope_identity() AS INT)
";
				// Single throws unless exactly one value comes back.
				var serial = DapperIO.Query<int>(_connection, query, personRole, _transaction, true).Single();
				personRole.EntRoleID = serial;
				return personRole;
		  }


		  public async Task<PersonRole> InsertRoleAsync(PersonRole personRole)
		  {
				if (personRole == null)
				{
					 throw new ArgumentNullException(nameof(personRole));
				}
				string query =
					 @"
INSERT INTO [dbo].[EntityRole]
           ([EntityID]
           ,[RoleID]
           ,[ConsolidatedXML]
           ,[Order]
           ,[dateFrom]
           ,[dateTo])
     VALUES
          (@EntityID
           ,@RoleID
           ,@ConsolidatedXML
           ,@Order
           ,@dateFrom
           ,@dateTo)

SELECT CAST(scope_identity() AS INT)
";
				// ExecuteScalarAsync reads the first column of the first row, which is that
				// identity value.
				var serial = await DapperIO.ExecuteScalarAsync<int>(_connection, query, personRole, _transaction).ConfigureAwait(false);
				personRole.EntRoleID = serial;
				return personRole;
		  }

		  public string GetExternalID(Roles RoleID, int EntRoleID, string EmpresaID, string RelationType = null)
		  {
				// A null RelationType turns its filter off. Only relations with RolID 996 that are
				// active now count, and here the date comparisons are strict. The query reads the
				// first ExternalID element found anywhere in XmlDataNew.
				string query =
@"
SELECT        
	XmlDataNew.value('(//ExternalID)[1]', 'varchar(256)') AS ExternalID
FROM EntityRole 
inner join EntityRelation on EntityRole.EntityID = EntityRelation.EntityRelatedID
WHERE EntityRole.RoleID = @RoleID
and EntityRelation.RolID = 996
and EntityRole.EntRoleID = @EntRoleID
and EntityRelation.EntityID = @EmpresaID
and (@RelationType IS NULL OR EntityRelation.RelationType = @RelationType)
and (EntityRelation.DateFrom IS NULL OR EntityRelation.DateFrom < GETDATE())
and (EntityRelation.DateTo IS NULL OR EntityRelation.DateTo > GETDATE())";
				// SingleOrDefault returns null when nothing matches and throws when more than one
				// relation matches.
				return DapperIO.Query<string>(_connection, query, new { RoleID = (int)RoleID, EntRoleID, EmpresaID, RelationType }, _transaction, true).SingleOrDefault();
		  }

		  public string GetExternalID(List<Roles> RoleIDs, int EntRoleID, string EmpresaID, string RelationType = null)
		  {
				string query =
@"
SELECT        
    XmlDataNew.value('(//ExternalID)[1]', 'varchar(256)') AS ExternalID
FROM EntityRole 
INNER JOIN EntityRelation ON EntityRole.EntityID = EntityRelation.EntityRelatedID
WHERE EntityRole.RoleID IN @RoleIDs
AND EntityRelation.RolID = 996
AND EntityRole.EntRoleID = @EntRoleID
AND EntityRelation.EntityID = @EmpresaID
AND (@RelationType IS NULL OR EntityRelation.RelationType = @RelationType)
AND (EntityRelation.DateFrom IS NULL OR EntityRelation.DateFrom < GETDATE())
AND (EntityRelation.DateTo IS NULL OR EntityRelation.DateTo > GETDATE())";

				// The enum values are cast to int before being passed for the IN list.
				var RoleIDsVal = RoleIDs.Select(r => (int)r).ToList();
				return DapperIO.Query<string>(_connection, query, new { RoleIDs = RoleIDsVal, EntRoleID, EmpresaID, RelationType }, _transaction, true).SingleOrDefault();
		  }
	 }
}
