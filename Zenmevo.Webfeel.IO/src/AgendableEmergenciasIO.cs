/*
 * Data access for the AgendableEmergencias person role. Its rows live in EntityRole joined to
 * Person, with role details in the ConsolidatedXML column. Lookups search by external id through
 * the shared base, by exact full name, or by CUIT read out of that XML, and Update rewrites the
 * role row in place.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static Zenmevo.Webfeel.Models.Enums;
using System;

namespace Zenmevo.Webfeel.IO
{
    public class AgendableEmergenciasIO : PersonRoleIO<AgendableEmergencias>
    {
        public AgendableEmergenciasIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Searches all agendables for the given external system id.
        /// </summary>
        public IEnumerable<AgendableEmergencias> SearchByExternalID(string ExternalID, string EmpresaID, string ApellidoNombre = null)
        {
            // Delegates to the base search with this role's id and Roles.Empresa as the company
            // role.
            return SearchByExternalID(Roles.AgendableEmergencias, ExternalID, EmpresaID, ApellidoNombre, Roles.Empresa);
        }
        public IEnumerable<AgendableEmergencias> Search(string nombreApellido)
        {
            // The XML's Agendable/Names and Agendable/SurNames, joined by one space, must equal
            // the input exactly. CONCAT treats a missing element as empty, so a role with only
            // Names Ana matches 'Ana '. Person.SurNames has a trailing ', Names' copy removed:
            // 'Gomez, Ana' with names Ana reads 'Gomez'. A DOB that ISDATE rejects comes back as
            // 1800-01-01.
            var sql = @"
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
                WHERE RoleID = @RoleId and
                    -- Extract <Names> and <SurNames> values from ConsolidatedXML
                    CONCAT(
                        CAST(CONVERT(xml, ConsolidatedXML).value('(Agendable/Names)[1]', 'VARCHAR(255)') AS VARCHAR(255)),
                        ' ',
                        CAST(CONVERT(xml, ConsolidatedXML).value('(Agendable/SurNames)[1]', 'VARCHAR(255)') AS VARCHAR(255))
                    ) = @NombreApellido;
            ";

            return DapperIO.Query<AgendableEmergencias>(_connection, sql, new { NombreApellido = nombreApellido, RoleId = Roles.Agendable }, _transaction);
        }
        public async Task Update(AgendableEmergencias agendable)
        {
            #region handle errors
            if (agendable == null)
            {
                throw new ArgumentNullException(nameof(agendable));
            }
            #endregion
            #region Metodo Update
            // Only EntityRole fields are written and Person is untouched. The entity's own
            // properties supply every parameter, so its EntRoleID picks the single row changed.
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

        public PersonRole SearchByCUIT(string CUIT)
        {
            // CUIT is read from the first Agendable/CUIT element. SingleOrDefault gives null when
            // nothing matches and throws if two roles share a CUIT.
            var queryString = @"
                SELECT 
                    *
                FROM 
                    [dbo].[EntityRole]
                WHERE 
                    CAST(ConsolidatedXML AS XML).value('(/Agendable/CUIT)[1]','VARCHAR(255)') = @CUIT
                AND
                    RoleID = @RoleId";

            return DapperIO.Query<AgendableEmergencias>(_connection, queryString, new { CUIT = CUIT, RoleId = Roles.Agendable }, _transaction).SingleOrDefault();
        }
    }
}
