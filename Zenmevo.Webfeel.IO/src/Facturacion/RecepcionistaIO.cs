/*
 * Lists receptionists for a company. It selects entities that hold RoleID 420 in EntityRole and
 * are tied to the given company entity through an EntityRelation row with RolID 995 and
 * RolRelatedID 998. It then joins Person to add their names.
 */
using Zenmevo.Webfeel.DTOs;
using System;
using System.Collections.Generic;
using System.Data;
namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class RecepcionistaIO : IO
    {
        public RecepcionistaIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// The company entity ID is a string and is sent as a query parameter, not concatenated
        /// into the SQL.
        /// </summary>
        public IEnumerable<RecepcionistaDTO> GetAllByEmpresaEntityID(string empresaEntityId)
        {
            var query = @"
SELECT 
[EntRole].[EntRoleID],
[EntRole].[EntityID],
[Person].[Names],
[Person].[SurNames]
FROM EntityRole EntRole
INNER JOIN EntityRelation EntRelation 
ON EntRelation.EntityID = @empresaEntityId
AND EntRelation.EntityRelatedID = EntRole.EntityID 
AND EntRelation.RolID = 995
AND EntRelation.RolRelatedID = 998
INNER JOIN Person Person
ON Person.EntityID = EntRole.EntityID
WHERE EntRole.RoleID = 420
";
            try
            {
                // The shorthand { empresaEntityId } creates a property named empresaEntityId,
                // which binds to @empresaEntityId in the query.
                return DapperIO.Query<RecepcionistaDTO>(_connection, query, new { empresaEntityId }, _transaction);
            }
            catch (Exception e)
            {
                throw new BusinessException("No se pudo realizar la creación de la factura.", e);
            }
        }

    }
}
