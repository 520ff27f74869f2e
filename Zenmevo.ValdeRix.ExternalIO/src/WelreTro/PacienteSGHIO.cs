/*
 * Reads, inserts and updates patient rows of an external SQL Server database, using one connection
 * given to the constructor. Lookups by document or by historia_clinica share HaceSearch, which
 * appends the caller's WHERE clause to a SELECT. That SELECT returns at most one patient, the one
 * with the latest fecha_movimiento, along with its highest-numbered active coverage.
 * GetNroAfiliado lists afiliado numbers for one patient and obra social. InsertPaciente and
 * UpdatePaciente send the whole PacienteSGH to stored procedures, and UpdateCondIVAPaciente writes
 * condicion_iva and cuit directly. Each failure is logged and rethrown as ExternalException.
 */
using Dapper;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using log4net;
using Zenmevo.Webfeel.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    internal class PacienteSGHIO
    {
		
		/// <summary>
		/// Connection to a database configuration
		/// </summary>
		private readonly IDbConnection Connection;
		/// <summary>
		/// PacienteSGHIO constructor
		/// </summary>
		/// <param name="connection">provided connection</param>
		public PacienteSGHIO(IDbConnection connection)
        {
			Connection = connection;
        }

        /// <summary>
        /// Returns an empty or one-element sequence, because HaceSearch selects top 1. When several
        /// rows share the document, only the one with the latest fecha_movimiento comes back.
        /// </summary>
        public IEnumerable<PacienteSGH> SearchPacienteByDoc(string tipoDoc, string nroDoc)
		{
			string clausulaWhere = "where paciente.doc_tipo = @tipoDoc and paciente.nro_doc = @nroDoc";
			var pars = new { tipoDoc = tipoDoc, nroDoc = nroDoc};
			return HaceSearch(clausulaWhere, pars);
		}

		public void UpdateCondIVAPaciente(string hc, string CondIva, string CuitCuil)
		{
			try
			{
				// Updates every paciente row with this historia_clinica and does nothing when none
				// match. The values are written as given, with no checks in this method.
				string updateSQL = @"
UPDATE
	dbo.paciente
SET
	condicion_iva = @iva_paciente --0: Consumidor Final / 4: Responsable Inscripto
	,cuit = @cuitcuil --CUIT
WHERE
	historia_clinica = @hc
";
				var pars = new
				{
					hc = hc,
					cuitcuil = CuitCuil,
					iva_paciente = CondIva
				};
				// Query is run for a statement that returns no rows, and its result is discarded.
				DapperIO.Query(Connection, updateSQL, pars);
				return;
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}


		public PacienteSGH Get(int hc)
		{
			string clausulaWhere = "where paciente.historia_clinica = @hc";
			var pars = new { hc = hc };
			// Returns the single HaceSearch row, or FirstOrDefault's default when no patient has
			// this historia_clinica.
			return HaceSearch(clausulaWhere, pars).FirstOrDefault();
		}

		private IEnumerable<PacienteSGH> HaceSearch(string clausulaWhere, object pars)
		{
			try
			{
				// The coverage join takes the highest nro_cobertura among the patient's coverages
				// that have no fecha_baja or a future one, and whose obra_social tipo_institucion
				// is neither 11 nor 14. Example: with coverages 1 and 2 active and 3 ended,
				// coverage 2 is chosen. Because this is a LEFT JOIN, a patient without such a
				// coverage is still returned, with null coverage columns.
				string sqlSelect = @"
--declare @tipoDoc as int
--set @tipoDoc = 0
--declare @nroDoc as varchar(100)
--set @nroDoc = '12345678'

select top 1 
    cast(paciente.historia_clinica as int) as historia_clinica, 
	paciente.apellido_nombre        SurNames, 
	paciente.sexo                   Sexo,
	paciente.fecha_nac              DOB,
    cast(paciente.doc_tipo as int) as doc_tipo,
    cast(paciente.nro_doc as int) as nro_doc,
    ltrim(rtrim(paciente.doc_part)) as doc_part, 
	ltrim(rtrim(paciente.nro_part)) as nro_part, 
	ltrim(rtrim(paciente.pis_part)) as pis_part,
	ltrim(rtrim(paciente.dto_part)) as dto_part,	
	ltrim(rtrim(paciente.tel_part)) as tel_part, 
	ltrim(rtrim(paciente.telefono2)) as telefono2, 
	ltrim(rtrim(paciente.loc_part)) as loc_part, 
	ltrim(rtrim(paciente.email)) as email, 
    paciente.cuil as CUIT_CUIL,
	convert(varchar(100), paciente.fecha_movimiento, 126) AS fecha_movimiento, 
	cob.obra_social as cobertura_id, 
	obra_social.denominacion as cobertura_descrip, 
	cob.planes, 
	cob.nro_afiliado
from dbo.paciente
left join paciente_cobertura cob 
	on paciente.historia_clinica = cob.historia_clinica
	and cob.nro_cobertura = (
		select max(nro_cobertura) 
		from paciente_cobertura pc
		inner join obra_social os on pc.obra_social = os.numero_obra_social and os.tipo_institucion <> 11 and os.tipo_institucion <> 14
		where pc.historia_clinica = paciente.historia_clinica 
		and (pc.fecha_baja is null or pc.fecha_baja > getdate()))
left join obra_social 
	on cob.obra_social = obra_social.numero_obra_social
" + clausulaWhere + @"
order by paciente.fecha_movimiento desc";
				// The aliases must match PacienteSGH member names for Dapper to fill them.
				// historia_clinica, doc_tipo and nro_doc are cast to int, so a non-numeric stored
				// value raises a conversion error that surfaces as ExternalException.
				// fecha_movimiento comes back as ISO 8601 text (style 126).
				return DapperIO.Query<PacienteSGH>(Connection, sqlSelect, pars).ToList();
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

		public IEnumerable<PacienteSGH> GetNroAfiliado(int historia_clinica, int obra_social)
		{
			try
			{
				// Inner joins keep only coverages of this obra_social that have no fecha_baja or a
				// future one, on an obra_social that is itself active and whose tipo_institucion
				// is neither 11 nor 14, and whose nro_afiliado is not '0'. Each such coverage
				// gives one row, so several rows can come back.
				string sqlSelectNroAfiliad = @"
--declare @historia_clinica int 
--set @historia_clinica = 1000065
--declare @obra_social int 
--set @obra_social = 6500

select
	paciente.doc_tipo
	,paciente.nro_doc
	,cob.nro_afiliado
	,cob.fecha_movimiento
from dbo.paciente
inner join paciente_cobertura cob 
	on paciente.historia_clinica = cob.historia_clinica
	and (cob.fecha_baja is null or cob.fecha_baja > getdate())	
inner join obra_social os
	on cob.obra_social = os.numero_obra_social
	and os.tipo_institucion <> 11 and os.tipo_institucion <> 14
	and (os.fecha_baja is null or os.fecha_baja > getdate())

where paciente.historia_clinica = @historia_clinica
and cob.obra_social = @obra_social
--and ISNUMERIC(cob.nro_afiliado) = 1 
and cob.nro_afiliado <> '0'
";

				// Only doc_tipo, nro_doc, nro_afiliado and fecha_movimiento are selected, and this
				// fecha_movimiento is the coverage's, not the patient's. The other PacienteSGH
				// members keep their default values.
				return DapperIO.Query<PacienteSGH>(Connection, sqlSelectNroAfiliad, new {historia_clinica = historia_clinica, obra_social = obra_social });
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

		public int InsertPaciente(PacienteSGH paciente)
		{
			try
			{
				// The nacionalidad, est_civil, religion, turnos_web and nro_cobertura positions
				// are sent as NULL. historia_clinica goes in as an argument, is overwritten
				// through OUTPUT, and is then read by the final SELECT.
				string sqlSelectInsertPaciente = @"
EXEC dbo.sp_totem_paciente_ins_CUIT @apellido_nombre
,                              @sexo
,                              @fecha_nac
,                              NULL--@nacionalidad
,                              @doc_tipo
,                              @nro_doc
,                              NULL--@est_civil
,                              @doc_part
,                              @nro_part
,                              @pis_part
,                              @dto_part
,                              @tel_part
,                              @pos_part
,                              @loc_part
,                              @email
,                              NULL--@religion
,                              NULL--@turnos_web
,                              NULL--@nro_cobertura
,                              @obra_social
,                              @planes
,                              @nro_afiliado
,                              @fecha_vigencia
,                              @condicion_iva
,                              @tipo_factura
,                              @CUIT_CUIL
,                              @historia_clinica OUTPUT

SELECT 
	@historia_clinica
			";
				// Several members feed arguments with other names: FullName becomes
				// apellido_nombre, cobertura_id becomes obra_social, and fecha_movimiento becomes
				// fecha_vigencia.
				var reader = DapperIO.QueryMultiple(Connection, sqlSelectInsertPaciente, new
				{
					apellido_nombre = paciente.FullName,
					sexo = paciente.Sexo,
					fecha_nac = paciente.DOB,
					doc_tipo = paciente.doc_tipo,
					nro_doc = paciente.nro_doc,
					doc_part = paciente.doc_part,
					nro_part = paciente.nro_part,
					pis_part = paciente.pis_part,
					dto_part = paciente.dto_part,
					tel_part = paciente.tel_part,
					pos_part = paciente.pos_part,
					loc_part = paciente.loc_part,
					email = paciente.email,
					obra_social = paciente.cobertura_id,
					planes = paciente.planes,
					nro_afiliado = paciente.nro_afiliado,
					fecha_vigencia = paciente.fecha_movimiento,
					condicion_iva = paciente.condicion_iva,
					tipo_factura = paciente.tipo_factura,
                    CUIT_CUIL = paciente.CUIT_CUIL,
					historia_clinica = paciente.historia_clinica
				});
				// The first grid is taken to be a one-row result that the procedure emits itself,
				// and it is discarded; the second grid is the SELECT of the OUTPUT value. If the
				// procedure emitted no rowset, this ReadSingle would consume the SELECT and the
				// next one would throw.
				reader.ReadSingle<int>();
				return reader.ReadSingle<int>();
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

		public void UpdatePaciente(PacienteSGH paciente)
		{
			try
			{
				string sqlSelectInsertPaciente = @"
EXEC dbo.sp_paciente_upd @apellido_nombre
,                              @sexo
,                              @fecha_nac
,                              NULL--@nacionalidad
,                              @doc_tipo
,                              @nro_doc
,                              NULL--@est_civil
,                              @doc_part
,                              @nro_part
,                              @pis_part
,                              @dto_part
,                              @tel_part
,                              @pos_part
,                              @loc_part
,                              @email
,                              NULL--@religion
,                              NULL--@turnos_web
,                              NULL--@nro_cobertura
,                              @obra_social
,                              @planes
,                              @nro_afiliado
,                              @fecha_vigencia
,                              @condicion_iva
,                              @tipo_factura
,                              @CUIT_CUIL
,                              @historia_clinica OUTPUT

SELECT 
	@historia_clinica
			";
				 // Sends the same argument list and member mapping as InsertPaciente to
				 // sp_paciente_upd. The selected historia_clinica is discarded along with the
				 // Query result.
				 DapperIO.Query(Connection, sqlSelectInsertPaciente, new
				{
					apellido_nombre = paciente.FullName,
					sexo = paciente.Sexo,
					fecha_nac = paciente.DOB,
					doc_tipo = paciente.doc_tipo,
					nro_doc = paciente.nro_doc,
					doc_part = paciente.doc_part,
					nro_part = paciente.nro_part,
					pis_part = paciente.pis_part,
					dto_part = paciente.dto_part,
					tel_part = paciente.tel_part,
					pos_part = paciente.pos_part,
					loc_part = paciente.loc_part,
					email = paciente.email,
					obra_social = paciente.cobertura_id,
					planes = paciente.planes,
					nro_afiliado = paciente.nro_afiliado,
					fecha_vigencia = paciente.fecha_movimiento,
					condicion_iva = paciente.condicion_iva,
					tipo_factura = paciente.tipo_factura,
                    CUIT_CUIL = paciente.CUIT_CUIL,
					historia_clinica = paciente.historia_clinica
				});
				return;
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

	}
}
