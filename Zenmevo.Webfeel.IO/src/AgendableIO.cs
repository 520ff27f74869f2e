/*
 * Data access for the Agendable role, whose rows live in EntityRole joined to Person, with names
 * and CUIT kept in the ConsolidatedXML column. Search returns one page of matches plus the full
 * match count, optionally limited to roles related to given companies. SearchByCUIT builds its
 * filters from whichever arguments are present, and Update rewrites a role row in place. The
 * searchProfesional flag switches the XML root read from Agendable to Profesional, while the role
 * id filtered on stays Roles.Agendable.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Dapper;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using System;

namespace Zenmevo.Webfeel.IO
{
    public class AgendableIO : PersonRoleIO<Agendable>
    {
        public AgendableIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Searches all agendables for the given external system id.
        /// </summary>
        public IEnumerable<Agendable> SearchByExternalID(string ExternalID, string EmpresaID, string ApellidoNombre = null)
        {
            return SearchByExternalID(Roles.Agendable, ExternalID, EmpresaID, ApellidoNombre, Roles.Empresa);
        }

        public PagedList<Agendable> Search(string nombre, string apellido, int? limit = null, int? start = null, bool searchProfesional = false, DateTime? DateTo = null, IEnumerable<string> empresas = null)
        {
            var xpath = (searchProfesional) ? "Profesional" : "Agendable";

            var seccionEmpresa = string.Empty;
            // The company filter is added only for a non-empty list that lacks the wildcard "*".
            // It keeps entities related to one of the companies through EntityRelation rows with
            // RolID 995.
            if (empresas != null && empresas.Any() && !empresas.Contains("*"))
                seccionEmpresa = @"
                AND EntityRole.EntityID IN (
                    SELECT EntityRelatedID
                    FROM EntityRelation
                    WHERE RolID = 995
                    AND RolRelatedID = @RoleId
                    AND EntityID IN @Empresas
                )";

            // No limit, or a limit of 0, returns every match. Otherwise start is a 1-based page
            // number that defaults to 1: limit 20 and start 3 skip 40 rows and take 20.
            var sqlOffsetFetch = limit.GetValueOrDefault() == 0 ? "" : $"OFFSET (({start ?? 1} - 1) * {limit}) ROWS FETCH NEXT {limit} ROWS ONLY";

            // COUNT(*) OVER() is computed before OFFSET and FETCH, so Total counts all matches
            // rather than just the page. SQL Server also needs the ORDER BY before OFFSET can be
            // used. A null name or surname makes the pattern '%%', which accepts any non-null XML
            // value.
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
                ,Total = COUNT(*) OVER()
                FROM EntityRole
                INNER JOIN Person ON EntityRole.EntityID = Person.EntityID
                WHERE RoleID = @RoleId
                AND (@DateTo IS NULL OR DateTo IS NULL OR DateTo >= @DateTo)
                AND CAST(CONVERT(xml, ConsolidatedXML).value('({xpath}/Names)[1]', 'VARCHAR(255)') AS VARCHAR(255)) LIKE CONCAT('%', @Nombre, '%')
                AND CAST(CONVERT(xml, ConsolidatedXML).value('({xpath}/SurNames)[1]', 'VARCHAR(255)') AS VARCHAR(255)) LIKE CONCAT('%', @Apellido, '%')
                {seccionEmpresa}
                ORDER BY SurNames, Names DESC
                {sqlOffsetFetch}
                ";

            var total = 0;

            // Splitting on Total maps that column to the int part of each row. The callback keeps
            // it in total, so with no rows the count stays 0.
            var results =
                DapperIO.Query<Agendable, int, Agendable>(_connection, query, (_p, _t) =>
                {
                    total = _t;
                    return _p;
                }, new { Nombre = nombre, Apellido = apellido, RoleId = Roles.Agendable, DateTo, Empresas = empresas }, _transaction, splitOn: "Total");

            return new PagedList<Agendable> { Items = results.ToList(), Total = total };
        }
        public async Task Update(Agendable agendable)
        {
            #region handle errors
            if (agendable == null)
            {
                throw new ArgumentNullException(nameof(agendable));
            }
            #endregion
            #region Metodo Update
            // Same in-place role update as the other role classes: the entity's EntRoleID selects
            // the row, and Person is not changed.
            var sqlqueryconsolidatedXML = @"
UPDATE
	EntityRole
SET
	ConsolidatedXML = @ConsolidatedXML, 
	[Order] = @Order, 
	dateFrom = @dateFrom, 
	dateTo = @dateTo
WHERE
	EntRoleID = @EntRoleID
";

            await _connection.ExecuteAsync(sqlqueryconsolidatedXML, agendable, _transaction)
                .ConfigureAwait(false);

            #endregion
        }

        public PersonRole SearchByCUIT(string CUIT, string apellido = null, string nombre = null, string sexo = null, string DOB = null, bool searchProfesional = false, DateTime? DateTo = null)
        {
            var xpath = (searchProfesional) ? "Profesional" : "Agendable";

            var queryString = $@"
                SELECT 
                    *
                FROM 
                    [dbo].[EntityRole] ER
                INNER JOIN
                    [dbo].[Person] P
                ON
                    P.EntityID = ER.EntityID
                WHERE 
                    CAST(ER.ConsolidatedXML AS XML).value('(/{xpath}/CUIT)[1]','VARCHAR(255)') = @CUIT
                AND
                    ER.RoleID = @RoleId";

            // Parameters are gathered in an ExpandoObject so that only non-null arguments add both
            // a condition and a value. Names and surnames match as substrings, while sex and DOB
            // must match exactly.
            dynamic queryObj = new System.Dynamic.ExpandoObject();
            queryObj.CUIT = CUIT;
            queryObj.RoleId = Roles.Agendable;

            if (nombre != null)
            {
                queryString += " AND P.Names LIKE @Name ";
                queryObj.Name = "%" + nombre + "%";
            }

            if (apellido != null)
            {
                queryString += " AND P.Surnames LIKE @Surname ";
                queryObj.Surname = "%" + apellido + "%";
            }

            if (sexo != null)
            {
                queryString += " AND P.Sex = @Sex ";
                queryObj.Sex = sexo;
            }

            if (DOB != null)
            {
                queryString += " AND P.DOB = @DOB ";
                queryObj.DOB = DOB;
            }

            if (DateTo.HasValue)
            {
                queryString += " AND (@DateTo IS NULL OR DateTo IS NULL OR ER.DateTo >= @DateTo) ";
                queryObj.DateTo = DateTo;
            }


            // The cast to object keeps the call bound at compile time rather than through dynamic
            // dispatch. FirstOrDefault returns the first match or null, even when several roles
            // share the CUIT.
            return DapperIO.Query<Agendable>(_connection, queryString, (object)queryObj, _transaction).FirstOrDefault();
        }
    }
}
