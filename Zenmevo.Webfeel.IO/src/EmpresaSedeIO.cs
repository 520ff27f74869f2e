namespace Zenmevo.Webfeel.IO
{
    using System.Collections.Generic;
    using System.Data;
    using Zenmevo.Webfeel.DTOs;

    /// <summary>
    /// Reads companies (role 995) that are linked to sites (role 994) through EntityRelation.
    /// </summary>
    public class EmpresaSedeIO : IO
    {
        public EmpresaSedeIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        /// <summary>
        /// Obtiene la lista de todas las empresas que tienen una Sede vinculada (RolID = 994) 
        /// a través de la relación EntityRelation (RolID = 995).
        /// </summary>
        /// <remarks>
        /// Realiza un JOIN entre:
        /// <list type="bullet">
        /// <item>EntityRole (Empresa, RolID = 995)</item>
        /// <item>EntityRelation (Relación, RolID = 995, RolRelatedID = 994)</item>
        /// <item>EntityRole (Sede, RolID = 994)</item>
        /// </list>
        /// Filtra solo las relaciones que están vigentes (fechas DateFrom y DateTo es nulo o caen en un rango válido).
        /// </remarks>
        /// <returns>Una colección de objetos <see cref="EmpresaSedeDTO"/>.</returns>
        public IEnumerable<EmpresaSedeDTO> GetEmpresasConSede(bool useCollate = false)
        {
            // useCollate forces Modern_Spanish_CI_AS on the ID comparisons; without it, columns
            // with different collations can make the join fail with a collation conflict. Only the
            // relation's validity dates are checked, not those of the company or site roles. A
            // company with several active sites returns one row per site.
            string sqlResult = @"
SELECT 
	 EntityRole.EntRoleID
	,EntityRole.EntityID
	,ER.EntityRelatedID AS SedeEntityID
	,EntityRole.ConsolidatedXML AS EmpresaXmlData
    ,ERSEDE.ConsolidatedXML AS SedeXmlData
	,ERSEDE.EntRoleID AS SedeEntRoleID
FROM 
	EntityRole
INNER JOIN 
	EntityRelation ER
ON 
	EntityRole.EntityID = ER.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @"
AND 
	EntityRole.RoleID = ER.RolID
INNER JOIN 
	EntityRole ERSEDE
ON 
	ER.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = ERSEDE.EntityID 
AND 
	ER.RolRelatedID = ERSEDE.RoleID
WHERE 
	EntityRole.RoleID = 995
AND 
	ER.RolID = 995 
AND 
	ER.RolRelatedID = 994
AND 
	(
		ER.DateFrom IS NULL 
	OR 
		ER.DateFrom <= GETDATE()
	) 
AND 
	(
		ER.DateTo IS NULL 
	OR 
		ER.DateTo >= GETDATE()
	)
			";

            return DapperIO.Query<EmpresaSedeDTO>(_connection, sqlResult, null, _transaction, true);
        }
    }
}
