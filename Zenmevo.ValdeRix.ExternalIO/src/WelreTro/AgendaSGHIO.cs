/*
 * Writes doctor schedule and restriction records to the turnos tables of an external SQL Server
 * database, using the one connection given to the constructor. Weekly schedule inserts and
 * updates, and all restriction writes, run stored procedures; deleting a weekly schedule runs a
 * plain DELETE. Dapper binds each @name in the SQL to the model property of the same name, so the
 * property names must match the SQL text. Each method logs a failure with log4net and rethrows it
 * as ExternalException.
 */
using Dapper;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using log4net;
using Zenmevo.Webfeel.IO;
using System;
using System.Data;
using System.Reflection;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    internal class AgendaSGHIO{
	 
		/// <summary>
		/// Connection to a database configuration
		/// </summary>
		private readonly IDbConnection Connection;
		/// <summary>
		/// AgendaSGHIO constructor
		/// </summary>
		/// <param name="connection">provided connection</param>
		public AgendaSGHIO(IDbConnection connection)
        {
			Connection = connection;
        }

		public int EsquemaInsert(MedicosHorariosSGH horario)
		{

			try
			{
				string sqlInsertStatement = @"
DECLARE @RC int;
EXECUTE @RC = [turnos].[sp_medicos_horarios_ins] 
   @empsuc
  ,@matricula
  ,@codigo_especialidad
  ,@dia_semana
  ,@fechahora_inicio
  ,@fechahora_fin
  ,@frecuencia
  ,@consultorio
  ,@sobre_turnos
  ,@fechahora_inicio_con
  ,@fechahora_fin_con
  --,@codigo_especialidad2
  --,@codigo_especialidad3
";
				return DapperIO.ExecuteScalar<int>(Connection, sqlInsertStatement, horario);
			}
			catch (Exception exception)
			{
				// Only the message is passed on to ExternalException, so the original exception
				// type and stack trace survive only in this log entry.
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}

		}


		public int EsquemaUpdate(MedicosHorariosSGH horario)
		{
			try
			{
				string sqlUpdateStatement = @"
DECLARE @RC int;
EXECUTE @RC = [turnos].[sp_medicos_horarios_upd] 
	@empsuc
	,@matricula
	,@codigo_especialidad
	,@dia_semana
	,@fechahora_inicio
	,@fechahora_fin
	,@frecuencia
	,@consultorio
	,@sobre_turnos
	,@fechahora_inicio_con
	,@fechahora_fin_con
";
				return DapperIO.ExecuteScalar<int>(Connection, sqlUpdateStatement, horario);
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

		public void EsquemaDelete(MedicosHorariosSGH horario)
		{
			try
			{
				// Deletes every row that matches these five columns; frecuencia, consultorio,
				// sobre_turnos and the _con times play no part. A delete that matches no row
				// raises no error.
				string sqlDeleteStatement = @"
Delete from [turnos].[medicos_horarios]
Where empsuc = @empsuc
  And matricula = @matricula
  And codigo_especialidad = @codigo_especialidad
  And fechahora_inicio = @fechahora_inicio
  And dia_semana = @dia_semana
";
				DapperIO.Execute(Connection, sqlDeleteStatement, horario);
				return;
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}


		/// <summary>
		/// Sends the restriction's range, motivo and clave to the insert procedure. The int
		/// returned is read as in EsquemaInsert.
		/// </summary>
		public int RecesoInsert(MedicosRestriccionesSGH receso)
		{

			try
			{
				string sqlInsertStatement = @"
DECLARE @RC int;
EXECUTE @RC = [turnos].[sp_medicos_restricciones_ins] 
   @empsuc
  ,@matricula
  ,@codigo_especialidad
  ,@fechahora_inicio
  ,@fechahora_fin
  ,@motivo
  ,@clave
";
				return DapperIO.ExecuteScalar<int>(Connection, sqlInsertStatement, receso);
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}

		}


		/// <summary>
		/// receso must hold the range that is currently stored, because that range is sent as the
		/// _old values. motivo and clave are sent exactly as receso holds them.
		/// </summary>
		public int RecesoUpdate(MedicosRestriccionesSGH receso, DateTime nuevaFechaDesde, DateTime nuevaFechaHasta)
		{
			try
			{
				string sqlUpdateStatement = @"
DECLARE @RC int;
EXECUTE @RC = [turnos].[sp_medicos_restricciones_upd] 
   @empsuc
  ,@matricula
  ,@codigo_especialidad
  ,@fechahora_inicio_old
  ,@fechahora_fin_old
  ,@fechahora_inicio
  ,@fechahora_fin
  ,@motivo
  ,@clave
";
				// An anonymous object is needed here because the record's own start and end go out
				// under the _old names, while the new range takes the plain names. Example: a
				// recess stored as 10:00 to 12:00 and moved to 11:00 to 13:00 sends _old
				// 10:00/12:00 and new 11:00/13:00.
				int result = DapperIO.ExecuteScalar<int>(Connection, sqlUpdateStatement, new
				{
					empsuc = receso.empsuc,
					matricula = receso.matricula,
					codigo_especialidad = receso.codigo_especialidad,
					fechahora_inicio_old = receso.fechahora_inicio,
					fechahora_fin_old = receso.fechahora_fin,
					fechahora_inicio = nuevaFechaDesde,
					fechahora_fin = nuevaFechaHasta,
					motivo = receso.motivo,
					clave = receso.clave
				});
				return result;
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

		public void RecesoDelete(MedicosRestriccionesSGH receso)
		{
			try
			{
				// Unlike EsquemaDelete, this goes through a procedure and also sends fechahora_fin
				// and clave; motivo is not sent.
				string sqlDeleteStatement = @"
DECLARE @RC int;
EXECUTE @RC = [turnos].[sp_medicos_restricciones_del] 
   @empsuc
  ,@matricula
  ,@codigo_especialidad
  ,@fechahora_inicio
  ,@fechahora_fin
  ,@clave
";
				DapperIO.Execute(Connection, sqlDeleteStatement, receso);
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
