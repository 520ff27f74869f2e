/*
 * Reads and writes person records in SQL Server through Dapper, using the connection and optional
 * transaction passed to the base class. Lookups and searches build a WHERE clause from optional
 * filters and pass it to one of two private HaceQuery overloads, which project the same columns:
 * surnames with a trailing ", Names" removed, a DOB that does not parse replaced by 1800-01-01,
 * and Sex exposed as Sexo. The paged overload adds a windowed row count and OFFSET/FETCH paging,
 * while the unpaged one returns every match ordered by surname then name. GetWithRolesAndRelations
 * reads a person, its roles and its relations in one batch and links them in memory. Create and
 * CreateAsincrono insert an Entity row and a Person row in one batch, and Update overwrites the
 * person's four editable fields.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.IO
{
    public class PersonIO : IO
    {
        /// <summary>
        /// Every query in this class runs on _connection and inside _transaction, which come from
        /// these two arguments.
        /// </summary>
        public PersonIO(IDbConnection connection, IDbTransaction tran = null) : base(connection, tran) { }

        public Person Get(string EntityID)
        {
            // Returns null when no row matches; otherwise the first row of the surname/name
            // ordering.
            return HaceQuery("WHERE Person.EntityID = @EntityID", new { EntityID }).FirstOrDefault();
        }

        public Person GetWithRolesAndRelations(string entityId, RangoFechas rangoFechas = null)
        {
            // The same fragment is appended to both the EntityRole and the EntityRelation queries,
            // so DateFrom and DateTo refer to each table's own columns. With a range, a row must
            // already be active at its start and still active at its end. For example, a role
            // valid from day 1 to day 15 fails a day 10–20 range because its DateTo is earlier
            // than 20. With no range, only rows active at the server's current time are kept.
            var filtroFechas = "";
            if(rangoFechas != null)
            {
                if (rangoFechas.DateFrom != null)
                {
                    filtroFechas += @"
AND 
	(DateFrom IS NULL OR DateFrom <= @DateFrom)
";
                }
                if(rangoFechas.DateTo != null)
                {
                    filtroFechas += @"
AND 
	(DateTo IS NULL OR DateTo >= @DateTo) 
";
                }
            } else
            {
                filtroFechas += @"
AND 
	(DateFrom IS NULL OR DateFrom <= GETDATE())
AND 
	(DateTo IS NULL OR DateTo >= GETDATE()) 
";
            }

            // The batch returns three result sets: person, roles, relations. The reads below must
            // take them in this order.
            var sql = @"
Select 
EntityID,
Names,
replace(SurNames, ', ' + Names, '') SurNames, 
case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB,
Sex as Sexo
from Person
Where EntityID = @EntityId

Select * from EntityRole
Where EntityID = @EntityId
" + filtroFechas + @"

Select * from EntityRelation
Where EntityRelatedID = @EntityId
" + filtroFechas + @"
";
            // When rangoFechas is null, the DateFrom and DateTo parameters are null, but the SQL
            // then uses GETDATE and never refers to them.
            var gr = DapperIO.QueryMultiple(_connection, sql, new { entityId, rangoFechas?.DateFrom, rangoFechas?.DateTo }, _transaction);

            // ReadSingleOrDefault gives null for no person row. The role and relation sets are
            // still read, but they are attached only when a person exists.
            var person = gr.ReadSingleOrDefault<Person>();
            var roles = gr.Read<PersonRole>();
            var relations = gr.Read<EntityRelation>();
            if(person != null)
            {
                foreach (var personRole in roles)
                {
                    // A relation belongs to a role when it points at this person and its
                    // RolRelatedID equals the role's RoleID.
                    personRole.Relations = relations.Where(r => r.EntityRelatedID == personRole.EntityID && r.RolRelatedID.Value == personRole.RoleID);
                    // Each role gets the person's display names, so a role can be shown without
                    // reaching back to the Person.
                    personRole.Names = person.Names;
                    personRole.SurNames = person.SurNames;
                }
                person.Roles = roles;
            }
            
            return person;
        }

        public IEnumerable<Person> GetAll(IEnumerable<int> roleIDs = null)
        {
            var wheres = new List<string>();
            if (roleIDs != null)
            {
                // A non-null but empty list still adds this filter.
                wheres.Add("ER.RoleID IN @roleIDs");
            }

            // The inner join drops persons with no EntityRole row, even when no roleIDs are given.
            // GROUP BY collapses the one row per role back to one row per person.
            var sql = @"
SELECT
	P.EntityID,
	P.Names,
	replace( P.SurNames, ', ' + P.Names, '') SurNames, 
	CASE WHEN ISDATE(P.DOB) = 1 THEN CAST(P.DOB AS DATETIME) ELSE CAST('1800-01-01T00:00:00' AS DATETIME) END AS DOB,
	P.DOD, 
	P.Sex Sexo
FROM 
	Person P
INNER JOIN
	EntityRole ER
ON
	ER.EntityID = P.EntityID" + (wheres.Count > 0 ? " WHERE " + string.Join(" AND ", wheres) : "") + @"
GROUP BY
	P.EntityID,
	P.Names,
	P.SurNames,
	CASE WHEN ISDATE(P.DOB) = 1 THEN CAST(P.DOB AS DATETIME) ELSE CAST('1800-01-01T00:00:00' AS DATETIME) END,
	P.DOD, 
	P.Sex
ORDER BY 
	SurNames, Names";

            return DapperIO.Query<Person>(_connection, sql, new { roleIDs }, _transaction);
        }

        public IEnumerable<Person> Search(
            string apellidos = null,
            string nombres = null, 
            string sexo = null,
            DateTime? DOB = null,
            IEnumerable<int> roleIDs = null)
        {
            var wheres = new List<string>();
            // Surname and name filters are prefix matches. For example, "GAR" becomes "GAR%"; a
            // value already ending in % is used unchanged. Whitespace-only input adds no filter.
            if (!string.IsNullOrWhiteSpace(apellidos))
            {
                apellidos = apellidos.Last() == '%' ? apellidos : $"{apellidos}%";
                wheres.Add("Person.Surnames LIKE @Apellidos");
            }
            if (!string.IsNullOrWhiteSpace(nombres))
            {
                nombres = nombres.Last() == '%' ? nombres : $"{nombres}%";
                wheres.Add("Person.Names LIKE @Nombres");
            }
            if (!string.IsNullOrWhiteSpace(sexo))
            {
                wheres.Add("Person.Sex = @Sexo");
            }
            if(DOB.HasValue)
            {
                // DOB is compared after the same normalization as the projection, so a stored
                // value that does not parse matches only 1800-01-01.
                wheres.Add("case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end = @DOB");
            }
            if (roleIDs != null && roleIDs.Any())
            {
                // EXISTS returns each person once, however many matching roles they hold.
                wheres.Add(" EXISTS (SELECT TOP 1 * FROM EntityRole WHERE RoleID IN @roleIDs AND EntityID = Person.EntityID)");
            }

            return HaceQuery(wheres.Count > 0 ? "WHERE " + string.Join(" AND ", wheres) : "", new { apellidos, nombres, sexo, DOB, roleIDs });

        }

        public PagedList<Person> GetAll(int start, int limit, IEnumerable<int> roleIDs, string sort = null, string dir = null)
        {
            // Passes no name, sex or date filters, so this only pages over persons that have one
            // of roleIDs, or over all persons when roleIDs is null or empty.
            return Search(start, limit, roleIDs: roleIDs, sort: sort, dir: dir);
        }

        public PagedList<Person> Search(
            int start,
            int limit,
            string apellidos = null,
            string nombres = null,
            string sexo = null,
            DateTime? DOB = null,
            IEnumerable<int> roleIDs = null,
            string sort = null,
            string dir = null,
            DateTime? DateFrom = null,
            DateTime? DateTo = null
        )
        {
            var wheres = new List<string>();
            if (!string.IsNullOrWhiteSpace(apellidos))
            {
                apellidos = apellidos.Last() == '%' ? apellidos : $"{apellidos}%";
                wheres.Add("Person.Surnames LIKE @Apellidos");
            }
            if (!string.IsNullOrWhiteSpace(nombres))
            {
                nombres = nombres.Last() == '%' ? nombres : $"{nombres}%";
                wheres.Add("Person.Names LIKE @Nombres");
            }
            if (!string.IsNullOrWhiteSpace(sexo))
            {
                wheres.Add("Person.Sex = @Sexo");
            }
            if (DOB.HasValue)
            {
                wheres.Add("case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end = @DOB");
            }
            // The DateFrom and DateTo filters apply only inside this role check, so they have no
            // effect without roleIDs.
            if (roleIDs != null && roleIDs.Any())
            {
                // Each given bound must fall inside the role's validity. For example, a role valid
                // from day 5 to day 15 passes DateFrom = day 10 but fails DateTo = day 20.
                var wheresFecha = new List<string>();
                var auxWhereFecha = "";
                if (DateFrom != null)
                {
                    wheresFecha.Add("((DateFrom IS NULL OR DateFrom <= @DateFrom) AND (DateTo IS NULL OR DateTo >= @DateFrom))");
                }
                if (DateTo != null)
                {
                    wheresFecha.Add("((DateFrom IS NULL OR DateFrom <= @DateTo) AND (DateTo IS NULL OR DateTo >= @DateTo))");
                }
                if(wheresFecha.Any())
                    auxWhereFecha = " AND " + string.Join(" AND ", wheresFecha);

                wheres.Add(" EXISTS (SELECT TOP 1 * FROM EntityRole WHERE RoleID IN @roleIDs AND EntityID = Person.EntityID " + auxWhereFecha + ")");
            }

            return HaceQuery(wheres.Count > 0 ? "WHERE " + string.Join(" AND ", wheres) : "", new { apellidos, nombres, sexo, DOB, roleIDs, DateFrom, DateTo}, start, limit, sort, dir);

        }

        /// <summary>
        /// start is a 1-based page number and limit is the page size. A limit of 0 returns every
        /// match without paging.
        /// </summary>
        private PagedList<Person> HaceQuery(string where, object param, int start, int limit, string sort = null, string dir = null)
        {
            // sort is concatenated into the ORDER BY clause, so it is kept only when it is a
            // comma-separated list of word characters, dots and brackets. Anything else falls back
            // to the default order.
            if (sort != null && !Regex.IsMatch(sort, @"^[\w\.\[\]]+(\s*,\s*[\w\.\[\]]+)*$"))
            {
                sort = null;
            }

            // COUNT(*) OVER() is evaluated before OFFSET/FETCH, so every row carries the total
            // number of matches, not the page size. For start = 3 and limit = 20, the query skips
            // 40 rows and returns the next 20. A sort of "fullname" maps to surname then name, and
            // a dir of "d" gives DESC while anything else gives ASC.
            var sql = @"
select        
person.EntityID,
 person.Names,
 replace( person.SurNames, ', ' + person.Names, '') SurNames,
 case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB,
 person.DOD, 
 person.Sex Sexo, 
 Total = COUNT(*) OVER()

FROM person
" + where + @"
ORDER BY 
	" + (sort == null || sort.ToLowerInvariant() == "fullname" ? "SurNames, Names " : sort) + " " + (dir == "d" ? "DESC" : "ASC") + @"
" + (limit != 0 ? string.Format("OFFSET (({0} - 1) * {1}) ROWS FETCH NEXT {2} ROWS ONLY", start, limit, limit) : "") + @"
";
            int total = 0;
            // The query is multi-mapped with a split on the Total column. The callback stores the
            // count and keeps the Person. Because the query is buffered, total is set before the
            // list is built; it stays 0 when nothing matches.
            var query = DapperIO.Query<Person, int, Person>(_connection, sql, (_p, _t) => { total = _t; return _p; }, param, _transaction, true, "Total");
            return new PagedList<Person>()
            {
                Items = query.ToList(),
                Total = total
            };
        }

        /// <summary>
        /// Unpaged variant used by Get and the unpaged Search. It returns all matches in
        /// surname/name order.
        /// </summary>
        private IEnumerable<Person> HaceQuery(string where, object param)
        {
            var sql = @"
select        
person.EntityID,
 person.Names,
 replace( person.SurNames, ', ' + person.Names, '') SurNames,
 case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB,
 person.DOD, 
 person.Sex Sexo

FROM person
" + where + @"
ORDER BY SurNames, Names";
            return DapperIO.Query<Person>(_connection, sql, param, _transaction);
        }

        public IPerson Create(IPerson person, string user = null)
        {
            if (person == null) throw new ArgumentNullException(nameof(person));
            // A new uppercase GUID is written back to the caller's object when no EntityID is
            // given, so the returned person carries the key that was stored.
            person.EntityID = person.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
            // A default DOB is stored as NULL. Any other DOB uses the sortable "s" format, for
            // example "1990-05-17T00:00:00".
            var dob = person.DOB != default ? person.DOB.ToString("s", CultureInfo.InvariantCulture) : null;
            // Names (null becomes empty) and SurNames are uppercased for the Person row. The
            // ConsolidatedXML snapshot keeps the values as the caller gave them.
            var param = new
            {
                user = user,
                names = (person.Names ?? "").ToUpper(CultureInfo.InvariantCulture),
                surnames = person.SurNames.ToUpper(CultureInfo.InvariantCulture),
                person.EntityID,
                sexo = person.Sexo,
                dob,
                ConsolidatedXML = new XElement("Person",
                    new XElement("SurNames", person.SurNames),
                    new XElement("Names", person.Names),
                    new XElement("DOB", dob),
                    new XElement("Sex", person.Sexo)).ToString()
            };
            // Both inserts run as one batch and share the same EntityID.
            var sql = @"
INSERT INTO [dbo].[Entity]
           ([EntityID] ,[CreationDate] ,[CreatedBy] ,[ConsolidatedXML])
     VALUES
           (@EntityID, GETDATE(), @User, @ConsolidatedXML)

INSERT INTO [dbo].[Person]
           ([EntityID],[Names],[FatherSurname],[SurNames],[MotherSurname],[DOB],[DOD],[Sex])
     VALUES
           (@EntityID, @Names, NULL, @SurNames, NULL, @DOB, NULL, @Sexo)
";
            DapperIO.Execute(_connection, sql, param, _transaction);
            return person;
        }

        /// <summary>
        /// Does the same work as Create, but calls Dapper's ExecuteAsync directly on the
        /// connection.
        /// </summary>
        public async System.Threading.Tasks.Task<IPerson> CreateAsincrono(IPerson person, string user = null)
        {
            if (person == null) throw new ArgumentNullException(nameof(person));
            person.EntityID = person.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
            var dob = person.DOB != default ? person.DOB.ToString("s", CultureInfo.InvariantCulture) : null;
            var param = new
            {
                user = user,
                names = (person.Names ?? "").ToUpper(CultureInfo.InvariantCulture),
                surnames = person.SurNames.ToUpper(CultureInfo.InvariantCulture),
                person.EntityID,
                sexo = person.Sexo,
                dob,
                ConsolidatedXML = new XElement("Person",
                    new XElement("SurNames", person.SurNames),
                    new XElement("Names", person.Names),
                    new XElement("DOB", dob),
                    new XElement("Sex", person.Sexo)).ToString()
            };
            var sql = @"
INSERT INTO [dbo].[Entity]
           ([EntityID] ,[CreationDate] ,[CreatedBy] ,[ConsolidatedXML])
     VALUES
           (@EntityID, GETDATE(), @User, @ConsolidatedXML)

INSERT INTO [dbo].[Person]
           ([EntityID],[Names],[FatherSurname],[SurNames],[MotherSurname],[DOB],[DOD],[Sex])
     VALUES
           (@EntityID, @Names, NULL, @SurNames, NULL, @DOB, NULL, @Sexo)
";
           await _connection.ExecuteAsync(sql, param, _transaction);
            return person;
        }

        public void Update(IPerson person)
        {
            // All four fields are always overwritten. A null name or surname becomes an empty
            // string, and a default DOB becomes NULL. If no row has this EntityID, nothing
            // changes.
            var dob = person.DOB != default ? person.DOB.ToString("s", CultureInfo.InvariantCulture) : null;
            var param = new Dictionary<string, object>()
            {
                { "Names", (person.Names ?? "").ToUpper(CultureInfo.InvariantCulture) },
                { "SurNames", (person.SurNames ?? "").ToUpper(CultureInfo.InvariantCulture) },
                { "EntityID", person.EntityID },
                { "Sexo", person.Sexo },
                { "DOB", dob }
            };

            List<string> setters = new List<string>()
            {
                "[Names] = @Names",
                "[SurNames] = @SurNames",
                "[DOB] = @DOB",
                "[Sex] = @Sexo"
            };

            var sql = @"
			UPDATE [dbo].[Person]
			   SET " + string.Join(", ", setters) + @"
			 WHERE [EntityID] = @EntityID
			";
            DapperIO.Execute(_connection, sql, param, _transaction);
        }
    }
}
