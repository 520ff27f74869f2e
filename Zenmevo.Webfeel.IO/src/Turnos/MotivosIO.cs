/*
 * Reads lists of motivos (Id and Descripcion) for recesos, for appointment changes and for patient
 * appointment changes. Each one runs a fixed query with no parameters through DapperIO on the
 * shared connection and transaction.
 */
using System.Collections.Generic;
using System.Data;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.IO.Turnos
{
    public class MotivosIO : IO
    {
        public MotivosIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// LEFT JOIN keeps every Motivos_recesos row. A motivo with no MOTIVOS match comes back
        /// with a null description.
        /// </summary>
        public IEnumerable<Zenmevo.Webfeel.Models.Turnos.Motivo> GetMotivosReceso()
        {
            var sql = @"SELECT 
	MR.MOT_MOTIVO Id,
    M.DESCRIPCION
FROM Motivos_recesos MR
LEFT JOIN MOTIVOS M ON 
	MR.MOT_MOTIVO = M.ID_MOTIVO";

            return DapperIO.Query<Zenmevo.Webfeel.Models.Turnos.Motivo>(_connection, sql, transaction: _transaction);

		}

        /// <summary>
        /// The inner join keeps only motivos that are listed in Motivos_cambios_citas.
        /// </summary>
        public IEnumerable<Motivo> GetMotivosCita()
        {
            var sql = @"
SELECT [MOTIVOS].[ID_MOTIVO]		Id
	,[MOTIVOS].[DESCRIPCION]		Descripcion
	--,[MOTIVOS].[ID_ESTADO_REGISTRO]
	--,[MOTIVOS].[ID_MOTIVO_CATEGORIA]	CategoriaId
	--,[MOTIVOS].[OBSERVACIONES]		Observaciones
	--, Motivos_categoria.Descripcion CategoriaDescripcion  
FROM [dbo].[MOTIVOS]
Inner Join Motivos_cambios_citas On Motivos.Id_motivo = Motivos_cambios_citas.Mot_motivo
 --Left Join Motivos_categoria     On Motivos_categoria.Id_motivo_categoria = Motivos.Id_motivo
";

            return DapperIO.Query<Motivo>(_connection, sql, transaction: _transaction);
        }

        /// <summary>
        /// Same set as GetMotivosCita, narrowed to category 1. The WHERE on MOTIVOS_CATEGORIA drops
        /// rows with no category, so the left join works like an inner join.
        /// </summary>
        public IEnumerable<Motivo> GetMotivosCitaPaciente()
        {
            string sql = @"
select MOTIVOS.ID_MOTIVO Id, MOTIVOS.DESCRIPCION Descripcion from MOTIVOS inner join MOTIVOS_CAMBIOS_CITAS  on MOTIVOS.ID_MOTIVO = MOTIVOS_CAMBIOS_CITAS.MOT_MOTIVO
left join MOTIVOS_CATEGORIA on MOTIVOS.ID_MOTIVO_CATEGORIA = MOTIVOS_CATEGORIA.ID_MOTIVO_CATEGORIA
where MOTIVOS_CATEGORIA.ID_MOTIVO_CATEGORIA = 1
";

            return DapperIO.Query<Motivo>(_connection, sql, transaction: _transaction);

        }
    }
}
