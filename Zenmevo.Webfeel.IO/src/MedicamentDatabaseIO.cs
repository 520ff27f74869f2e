/*
 * Queries the manual_farm medicament catalog through DapperIO, using the connection and optional
 * transaction held by the IO base class. GetAll and SearchPrincipioActivo return one page together
 * with the full match count as a PagedList, taking a 1-based page number and a page size. Get
 * looks up a single item by code, and GetMany looks up several codes at once.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class MedicamentDatabaseIO : IO
    {
        public MedicamentDatabaseIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Searches rows with ACTIVO = 0 whose commercial product, active ingredient, presentation,
        /// laboratory or built Description contain desc, ignoring case. A null desc matches every
        /// such row. A non-zero tipoventa further limits the rows to that value, while 0 adds no
        /// filter.
        /// </summary>
        public async Task<PagedList<MedicamentCatalog>> GetAll(int start, int limit, string desc = null, int tipoventa = 0)
        {
            // The format slots take the optional tipoventa clause and the paging numbers. Matches
            // are ranked 1 to 7 by where desc is found, then sorted by product, ingredient and
            // presentation. With desc null every comparison is unknown, so all rows fall to rank 7
            // and the order is purely alphabetical. For example, start 3 with limit 20 skips 40
            // rows and returns rows 41 to 60. A start below 1 gives a negative offset, which SQL
            // Server rejects.
            var sql = string.Format(@"
SELECT
	MANUAL_FARM, 
	COD_ITEM, 
	CD_MONODROGA,
	FECHA_PROCESO, 
	TIPO_ITEM, 
	LABORATORIO_MARCA, 
	COD_LABORATORIO, 
	PRODUCTO_COMERCIAL, 
	PRESENTACION, 
	PRINCIPIO_ACTIVO, 
	VIA_ADMINISTRACION, 
	FORMA_PRESENTACION, 
    POTENCIA, 
	UNIDAD_POTENCIA, 
	UNIDAD_MEDIDA, 
	TAMANO_PRES, 
	ACC_FARMACOLOGICA, 
	EXENTO_IVA, 
	TROQUEL, 
	COD_BARRA, 
	COBERTURA_SIFAR, 
	CTD_FRACCIONABLE, 
	REQ_REFRIGERACION, 
	PRECIO_VENTA, 
    FECHA_VIGENCIA, 
	ACTIVO, 
	FECHA_LAST_UPDATE, 
	ACTUALIZADO_POR, 
	mfid, 
	tipoventa,
	RTRIM(PRINCIPIO_ACTIVO) + '-' + RTRIM(PRESENTACION) + CASE WHEN PRODUCTO_COMERCIAL = ' ' THEN '' ELSE '(' + RTRIM(PRODUCTO_COMERCIAL) + ')' END AS Description,
	Total = COUNT(*) OVER(),
	-- Columnas para calcular relevancia
    CASE 
        -- Coincidencia exacta en producto comercial (máxima prioridad)
        WHEN UPPER(RTRIM(PRODUCTO_COMERCIAL)) = UPPER(@desc) THEN 1
        -- Empieza con el término buscado en producto comercial
        WHEN UPPER(RTRIM(PRODUCTO_COMERCIAL)) LIKE UPPER(@desc) + '%' THEN 2
        -- Coincidencia exacta en principio activo
        WHEN UPPER(RTRIM(PRINCIPIO_ACTIVO)) = UPPER(@desc) THEN 3
        -- Empieza con el término en principio activo
        WHEN UPPER(RTRIM(PRINCIPIO_ACTIVO)) LIKE UPPER(@desc) + '%' THEN 4
        -- Contiene el término en producto comercial
        WHEN UPPER(RTRIM(PRODUCTO_COMERCIAL)) LIKE '%' + UPPER(@desc) + '%' THEN 5
        -- Contiene el término en principio activo
        WHEN UPPER(RTRIM(PRINCIPIO_ACTIVO)) LIKE '%' + UPPER(@desc) + '%' THEN 6
        -- Contiene en la descripción completa
        ELSE 7
    END AS Relevancia
FROM
	manual_farm
WHERE
	-- Búsqueda mejorada en múltiples campos
    ((@desc IS NULL) OR (
        -- Buscar en producto comercial
        UPPER(RTRIM(PRODUCTO_COMERCIAL)) LIKE '%' + UPPER(@desc) + '%' OR
        -- Buscar en principio activo
        UPPER(RTRIM(PRINCIPIO_ACTIVO)) LIKE '%' + UPPER(@desc) + '%' OR
        -- Buscar en presentación
        UPPER(RTRIM(PRESENTACION)) LIKE '%' + UPPER(@desc) + '%' OR
        -- Buscar en laboratorio
        UPPER(RTRIM(LABORATORIO_MARCA)) LIKE '%' + UPPER(@desc) + '%' OR
        -- Mantener búsqueda en descripción concatenada
        UPPER(RTRIM(PRINCIPIO_ACTIVO) + '-' + RTRIM(PRESENTACION) + 
            CASE WHEN PRODUCTO_COMERCIAL = ' ' THEN '' 
            ELSE '(' + RTRIM(PRODUCTO_COMERCIAL) + ')' END) LIKE '%' + UPPER(@desc) + '%'
    )) 
    AND ACTIVO = 0
	{0}
ORDER BY
-- Ordenar por relevancia primero
    CASE 
        WHEN UPPER(RTRIM(PRODUCTO_COMERCIAL)) = UPPER(@desc) THEN 1
        WHEN UPPER(RTRIM(PRODUCTO_COMERCIAL)) LIKE UPPER(@desc) + '%' THEN 2
        WHEN UPPER(RTRIM(PRINCIPIO_ACTIVO)) = UPPER(@desc) THEN 3
        WHEN UPPER(RTRIM(PRINCIPIO_ACTIVO)) LIKE UPPER(@desc) + '%' THEN 4
        WHEN UPPER(RTRIM(PRODUCTO_COMERCIAL)) LIKE '%' + UPPER(@desc) + '%' THEN 5
        WHEN UPPER(RTRIM(PRINCIPIO_ACTIVO)) LIKE '%' + UPPER(@desc) + '%' THEN 6
        ELSE 7
    END,
	-- Luego ordenar alfabéticamente dentro de cada grupo de relevancia
    RTRIM(PRODUCTO_COMERCIAL),
    RTRIM(PRINCIPIO_ACTIVO),
    RTRIM(PRESENTACION)
OFFSET (({1} - 1) * {2}) ROWS FETCH NEXT {3} ROWS ONLY
", tipoventa != 0 ? " AND tipoventa = @tipoventa " : "", start, limit, limit);


            // COUNT(*) OVER() is evaluated before OFFSET/FETCH, so every row carries the full
            // match count. The mapper copies it here, and it stays 0 when the page is empty.
            int total = 0;
            // splitOn "Total" cuts each row at the Total column: the columns before it fill the
            // MedicamentCatalog, and the int comes from the part that starts there. buffered: true
            // runs the mapper over every row before the await completes, so total is set before
            // the PagedList is built. The timeout is 300 seconds.
            var p = await DapperIO.QueryAsync<MedicamentCatalog, int, MedicamentCatalog>(this._connection, sql, (_mc, _t) =>
                {
                    total = _t;
                    return _mc;
                }
                , new { desc, tipoventa }
                , this._transaction
                , buffered: true
                , splitOn: "Total"
                , commandTimeout: 300
            ).ConfigureAwait(false);

            return new PagedList<MedicamentCatalog>()
            {
                Items = p.ToList(),
                Total = total
            };
        }

        /// <summary>
        /// Returns the row whose COD_ITEM equals coditem. Unlike GetAll and GetMany, it does not
        /// select CD_MONODROGA, so that property keeps its default.
        /// </summary>
        public async Task<MedicamentCatalog> Get(int coditem)
        {
            var sql = @"
SELECT
	MANUAL_FARM, 
	COD_ITEM, 
	FECHA_PROCESO, 
	TIPO_ITEM, 
	LABORATORIO_MARCA, 
	COD_LABORATORIO, 
	PRODUCTO_COMERCIAL, 
	PRESENTACION, 
	PRINCIPIO_ACTIVO, 
	VIA_ADMINISTRACION, 
	FORMA_PRESENTACION, 
    POTENCIA, 
	UNIDAD_POTENCIA, 
	UNIDAD_MEDIDA, 
	TAMANO_PRES, 
	ACC_FARMACOLOGICA, 
	EXENTO_IVA, 
	TROQUEL, 
	COD_BARRA, 
	COBERTURA_SIFAR, 
	CTD_FRACCIONABLE, 
	REQ_REFRIGERACION, 
	PRECIO_VENTA, 
    FECHA_VIGENCIA, 
	ACTIVO, 
	FECHA_LAST_UPDATE, 
	ACTUALIZADO_POR, 
	mfid,
	tipoventa,
	RTRIM(PRINCIPIO_ACTIVO) + '-' + RTRIM(PRESENTACION) + CASE WHEN PRODUCTO_COMERCIAL = ' ' THEN '' ELSE '(' + RTRIM(PRODUCTO_COMERCIAL) + ')' END AS Description 
FROM
	manual_farm
WHERE
	COD_ITEM = @coditem
ORDER BY
	RTRIM(PRINCIPIO_ACTIVO) + '-' + RTRIM(PRESENTACION) + CASE WHEN PRODUCTO_COMERCIAL = ' ' THEN '' ELSE '(' + RTRIM(PRODUCTO_COMERCIAL) + ')' END
";
            return await DapperIO.QuerySingleAsync<MedicamentCatalog>(this._connection, sql, new { coditem }, this._transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Obtiene el Medicamento por una cantidad de códigos, ignora los códigos en null o vacíos
        /// </summary>
        public async Task<IEnumerable<MedicamentCatalog>> GetMany(IEnumerable<string> coditems)
        {
            // Null and empty codes are dropped. The filter is lazy and only runs when the
            // parameter list is expanded.
            var codeItems = coditems.Where(x => !string.IsNullOrEmpty(x));

            // IN @COD_ITEMS relies on Dapper's list expansion, which creates one parameter per
            // code. COLLATE DATABASE_DEFAULT compares COD_ITEM under the database's default
            // collation. The results are ordered by the built Description.
            var sql = @"
SELECT
	MANUAL_FARM, 
	COD_ITEM, 
	FECHA_PROCESO, 
	TIPO_ITEM, 
	LABORATORIO_MARCA, 
	COD_LABORATORIO, 
	PRODUCTO_COMERCIAL, 
	PRESENTACION, 
	PRINCIPIO_ACTIVO, 
	VIA_ADMINISTRACION, 
	FORMA_PRESENTACION, 
    POTENCIA, 
	UNIDAD_POTENCIA, 
	UNIDAD_MEDIDA, 
	TAMANO_PRES, 
	ACC_FARMACOLOGICA, 
	EXENTO_IVA, 
	TROQUEL, 
	COD_BARRA, 
	COBERTURA_SIFAR, 
	CTD_FRACCIONABLE, 
	REQ_REFRIGERACION, 
	PRECIO_VENTA, 
    FECHA_VIGENCIA, 
	ACTIVO, 
	FECHA_LAST_UPDATE, 
	ACTUALIZADO_POR, 
	mfid,
	CD_MONODROGA,
	tipoventa,
	RTRIM(PRINCIPIO_ACTIVO) + '-' + RTRIM(PRESENTACION) + CASE WHEN PRODUCTO_COMERCIAL = ' ' THEN '' ELSE '(' + RTRIM(PRODUCTO_COMERCIAL) + ')' END AS Description 
FROM
	MANUAL_FARM
WHERE
	COD_ITEM COLLATE DATABASE_DEFAULT IN @COD_ITEMS
ORDER BY
	RTRIM(PRINCIPIO_ACTIVO) + '-' + RTRIM(PRESENTACION) + CASE WHEN PRODUCTO_COMERCIAL = ' ' THEN '' ELSE '(' + RTRIM(PRODUCTO_COMERCIAL) + ')' END
";
            return await DapperIO.QueryAsync<MedicamentCatalog>(this._connection, sql, new { COD_ITEMS = codeItems }, this._transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists the distinct combinations of active ingredient, potency and potency unit among
        /// rows with ACTIVO = '0'. It can limit them to ingredients containing desc, and returns
        /// one page at a time.
        /// </summary>
        public async Task<PagedList<MedicamentCatalog>> SearchPrincipioActivo(int start, int limit, string desc = null)
        {
            // Grouping yields one row per combination, with the largest cod_item and the maximum
            // route and pharmacological action standing for it. Here COUNT(*) OVER() counts
            // groups, not source rows. Unlike GetAll, desc is not upper-cased, so case sensitivity
            // follows the column collation. Paging works as in GetAll.
            var sql = string.Format(@"
SELECT
	  MAX(cod_item)           AS COD_ITEM
	, Principio_Activo        AS PRINCIPIO_ACTIVO
	, MAX(Via_Administracion) AS VIA_ADMINISTRACION
	, Potencia                AS POTENCIA
	, Unidad_Potencia         AS UNIDAD_POTENCIA
	, MAX(ACC_FARMACOLOGICA)  AS ACC_FARMACOLOGICA
	, Total = COUNT(*) OVER()
FROM
	manual_farm
WHERE
	ACTIVO='0' AND
	((@desc IS NULL) OR (PRINCIPIO_ACTIVO LIKE '%'+@desc+'%'))
GROUP BY principio_activo
,        POTENCIA
,        UNIDAD_POTENCIA
ORDER BY principio_activo
,        POTENCIA
,        UNIDAD_POTENCIA
OFFSET (({0} - 1) * {1}) ROWS FETCH NEXT {2} ROWS ONLY
", start, limit, limit);


            // As in GetAll, the mapper copies the group count into total, which stays 0 for an
            // empty page.
            int total = 0;
            var p = await DapperIO.QueryAsync<MedicamentCatalog, int, MedicamentCatalog>(this._connection, sql, (_mc, _t) =>
                {
                    total = _t;
                    return _mc;
                }
                , new { desc }
                , this._transaction
                , buffered: true
                , splitOn: "Total"
                , commandTimeout: 300
            ).ConfigureAwait(false);

            return new PagedList<MedicamentCatalog>()
            {
                Items = p.ToList(),
                Total = total
            };
        }
    }
}
