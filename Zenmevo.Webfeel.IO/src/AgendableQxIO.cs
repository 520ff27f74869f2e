/*
 * Data access for the AgendableQx role. It offers an external-id lookup through the shared base,
 * an exact full-name search against the role's ConsolidatedXML, and an in-place update of its
 * EntityRole row.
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
    public class AgendableQxIO : PersonRoleIO<AgendableQx>
    {
        public AgendableQxIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Searches all agendables for the given external system id.
        /// </summary>
        public IEnumerable<AgendableQx> SearchByExternalID(string ExternalID, string EmpresaID, string ApellidoNombre = null)
        {
            // Delegates to the base search with this role's id and Roles.Empresa as the company
            // role.
            return SearchByExternalID(Roles.AgendableQx, ExternalID, EmpresaID, ApellidoNombre, Roles.Empresa);
        }
        public IEnumerable<AgendableQx> Search(string nombreApellido)
        {
            // Names are read from an AGENDABLEQX root element, and XML element names are
            // case-sensitive, so XML whose root is cased differently never matches. Unlike the
            // other role searches, Person.SurNames is returned unchanged. The input must equal
            // Names, a space and SurNames exactly, with a missing element counting as empty under
            // CONCAT.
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
                , Person.SurNames
                , case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
                , Person.DOD
                , Person.Sex Sexo
                FROM EntityRole 
                INNER JOIN Person ON EntityRole.EntityID = Person.EntityID
                WHERE RoleID = @RoleId and
                    -- Extract <Names> and <SurNames> values from ConsolidatedXML
                    CONCAT(
                        CAST(CONVERT(xml, ConsolidatedXML).value('(AGENDABLEQX/Names)[1]', 'VARCHAR(255)') AS VARCHAR(255)),
                        ' ',
                        CAST(CONVERT(xml, ConsolidatedXML).value('(AGENDABLEQX/SurNames)[1]', 'VARCHAR(255)') AS VARCHAR(255))
                    ) = @NombreApellido;
            ";

            return DapperIO.Query<AgendableQx>(_connection, sql, new { NombreApellido = nombreApellido, RoleId = Roles.AgendableQx }, _transaction);
        }
        public async Task Update(AgendableQx agendable)
        {
            #region handle errors
            if (agendable == null)
            {
                throw new ArgumentNullException(nameof(agendable));
            }
            #endregion
            #region Metodo Update
            // Only ConsolidatedXML, Order and the date range change, on the row whose EntRoleID
            // the entity carries. Dapper reads each parameter from the entity's properties.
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
    }
}
