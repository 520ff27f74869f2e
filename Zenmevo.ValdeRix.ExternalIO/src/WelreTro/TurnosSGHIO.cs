/*
 * Runs SGH stored procedures and queries for appointments and vouchers over a connection that the
 * caller owns. Each method passes the TurnoSGH or BonoSGH object as parameters, so its property
 * names must match the @ names in the SQL. Every method logs any exception with log4net and
 * rethrows it as an ExternalException carrying only the message. A BusinessException raised on a
 * -1 return therefore also reaches callers as an ExternalException. Voucher results come back in
 * three ways: GenerarBono returns the number, EnviarBonoPorPrestacion writes it into the object,
 * and GetBono returns a new BonoSGH filled from output columns.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    class TurnosSGHIO
    {
        IDbConnection _connection;
        public TurnosSGHIO(IDbConnection connection) {
            _connection = connection;
        }
        
        public void Asignar(TurnoSGH turno)
        {
            try
            {
                // Hay un tema con informacion complementaria puede crear un bono con nombre vacio y HC vacio
                string query = @"
DECLARE	@return_value int,
		@p_id_turno decimal(8, 0),
		@p_cdout decimal(3, 0),
		@p_txout varchar(100)

EXEC	@return_value = [dbo].[sp_tur_asignar]
		@id_turno,
		@empsuc, -- = 80, --- vw_sedes_sgh 
		@codigo_especialidad, -- = 49, --- entityrelation 994 vs 997  xml: externalID 
		@matricula, -- = 1128, --- emtotyrelation 994 vs 200 xml: externalID
		@fecha_turno, -- = '2016-06-02T12:40:00', --- fecha_F + Hora_H
		@historia_clinica, -- = 185203,  --- entityrelation 994 vs 10 xml:externalID ver tema instancias unifican
		@nro_cobertura, -- = NULL,
		@obra_social, -- = 3510, --- emtotyrelation 994 vs 30 xml: externalID
		@planes, -- = N'GENERICO', --- emtotyrelation 994 vs 34 xml: externalID
		@nro_afiliado, -- = N'1000000000001',
		@apellido_nombre, -- = N'PEREZ LUCIA         ',
		@telefono, -- = N'40000000/1500000000',
		@email, -- = 'paciente@correo.example',
		@p_id_turno = @p_id_turno OUTPUT,
		@p_cdout = @p_cdout OUTPUT,
		@p_txout = @p_txout OUTPUT,
		@p_origen_turno = 'N'

 SELECT	@p_id_turno as N'p_id_turno',
		@p_cdout as N'p_cdout',
		@p_txout as N'p_txout',
		@return_value as 'return_value'
";
                // The trailing SELECT yields exactly one row of output values, which QuerySingle
                // requires.
                var resultado = _connection.QuerySingle<ResultadoTurnoSGH>(query, turno);

                // Only a return value of -1 counts as failure; p_cdout is not inspected.
                if (resultado.return_value == -1)
                    throw new BusinessException("Se produjo un error al enviar el turno al SGH. (Rta: " + resultado.p_txout);
            }
            catch (Exception ex)
            {
                // The full exception, including the stack trace, goes only to the log; callers
                // receive just the message text.
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }

        /// <summary>
        /// Cancels using the appointment's empsuc, id_turno and id_motivo_baja, with the same -1
        /// failure rule as Asignar.
        /// </summary>
        internal void Cancelar(TurnoSGH turno)
        {
            try
            {

                string query = @"
DECLARE	@return_value int,
		@p_cdout decimal(3, 0),
		@p_txout varchar(100)

EXEC	@return_value = [dbo].[sp_tur_cancelar]
		@empsuc,
		@id_turno,
		@id_motivo_baja,
		@p_cdout = @p_cdout OUTPUT,
		@p_txout = @p_txout OUTPUT

SELECT	@p_cdout as N'p_cdout',
		@p_txout as N'p_txout',
		@return_value as N'return_value'
";
                var resultado = _connection.QuerySingle<ResultadoTurnoSGH>(query, turno);

                if (resultado.return_value == -1)
                    throw new BusinessException("Se produjo un error cancelando el turno del SGH. (Rta: " + resultado.p_txout);
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }


        public TurnoSGH Get(int idCita)
        {
            try
            {
                var query = @"

select tp.*, adm.consultorio
from turnos.turnos_paciente tp
inner join turnos.agenda_diaria_medicos adm
on tp.id_turno = adm.id_turno
where tp.id_turno = @idCita

";
               // The inner join needs a matching agenda row. QuerySingle throws when there is no
               // row or more than one, and that error surfaces as ExternalException.
               return _connection.QuerySingle<TurnoSGH>(query, new { idCita });
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }

        /// <summary>
        /// Obtiene los turnos (todos) de un paciente determinado
        /// </summary>
        /// <param name="pacienteExternalID">Id de paciente en el SGH</param>
        /// <returns></returns>
        public IEnumerable<TurnoSGH> GetTurnosPaciente(string pacienteExternalID)
        {
            try
            {
                var query = @"
--declare @historia_clinica as int 
--set @historia_clinica = 1011871

select tp.*, adm.consultorio
from turnos.turnos_paciente tp
inner join turnos.agenda_diaria_medicos adm
on tp.id_turno = adm.id_turno
where tp.historia_clinica = @historia_clinica

order by tp.fecha_turno
";
                
                // int.Parse runs inside the try, so a non-numeric patient ID also becomes an
                // ExternalException. Results are ordered by appointment date.
                return _connection.Query<TurnoSGH>(query, new { historia_clinica = int.Parse(pacienteExternalID) });
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }

        public int GenerarBono(BonoSGH bono)
        {
            try
            {
                string query = @"
EXECUTE @return_value = [dbo].[sp_comprobante_ambulatorio_ins_turno] 
	 @p_empsuc
	,@p_servicio_comprobante
	,@p_obra_social
	,@p_planes
	,@p_nro_afiliado
	,@p_condicion_iva
	,@p_codigo_especialidad
	,@p_ticket
	,@p_ticket_id		
	,@p_apellido_nombre	 
	,@p_historia_clinica	
	,@p_id_autorizacion
	,@p_numero_bono = @p_numero_bono OUTPUT

SELECT @p_numero_bono as N'p_numero_bono'
";

                // Reads the single selected row's p_numero_bono as the new voucher number.
                return _connection.QuerySingle<int>(query, bono);
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }

        public void EnviarBonoPorPrestacion(BonoSGH bono)
        {
            try
            {
                string query = @"
EXECUTE @return_value = [dbo].[sp_comprobante_ambulatorio_ins_turno_Prestacion_CUIT] 
	 @p_empsuc
	,@p_servicio_comprobante
	,@p_obra_social
	,@p_planes
	,@p_nro_afiliado
	,@p_condicion_iva
	,@p_codigo_especialidad
	,@p_ticket
	,@p_ticket_id		
	,@p_apellido_nombre	 
	,@p_historia_clinica	
	,@p_id_autorizacion
    ,@p_prestacion_medicamento	
	,@p_codigo_prestacion
	,@p_cantidad
	,@p_fecha_prestacion
	,@p_deposito
	,@p_matricula_efector
	,@p_numero_bono = @p_numero_bono OUTPUT

SELECT @p_numero_bono as N'p_numero_bono'
";

                // The procedure may emit result sets of its own before the final SELECT, so
                // several result sets are read in order.
                var results = _connection.QueryMultiple(query, bono);

                var p_numero_bono = results.Read<decimal>(buffered: true).First();

                // A first value above 100 is taken as the voucher number. Otherwise the next
                // result set is read: a first value of 0 followed by a second set holding 123456
                // stores 123456. The (int) cast drops any decimal part.
                if (p_numero_bono > 100)
                {
                    bono.p_numero_bono = (int)p_numero_bono;
                }
                else
                {
                    p_numero_bono = results.Read<decimal>(buffered: true).First();
                    bono.p_numero_bono = (int)p_numero_bono;
                }
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }

        public BonoSGH GetBono(BonoSGH bono) {
            try
            {
                string query = @"
DECLARE @return_value_bono int

EXECUTE @return_value_bono = [dbo].[sp_comprobante_ambulatorio_get] 
	@p_empsuc,
    @p_servicio_bono,
    @p_numero_bono,
    @p_renglon_bono,
    @p_ticket,
    @p_ticket_id,
    @p_importe_paciente = @p_importe_paciente OUTPUT,
    @p_estado = @p_estado OUTPUT,
    @p_tipo_factura = @p_tipo_factura OUTPUT,
    @p_centro_factura = @p_centro_factura OUTPUT,
    @p_letra_factura = @p_letra_factura OUTPUT,
    @p_numero_factura = @p_numero_factura OUTPUT

SELECT  @p_importe_paciente as N'p_importe_paciente',
        @p_estado as N'p_estado',
        @p_tipo_factura as N'p_tipo_factura',
        @p_centro_factura as N'p_centro_factura',
        @p_letra_factura as N'p_letra_factura',
        @p_numero_factura as N'p_numero_factura',
		@return_value_bono as 'return_value'
";

               // Returns a new BonoSGH filled only from the selected output columns. The input's
               // key fields are not carried over to it.
               return _connection.QuerySingle<BonoSGH>(query, bono);
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }

        public void UpdateBono(BonoSGH bono)
        {
            try
            {
                string query = @"
DECLARE	@return_copago_value int

EXECUTE @return_copago_value = [dbo].[sp_comprobante_ambulatorio_set] 
	@p_empsuc,
    @p_servicio_bono,
    @p_numero_bono,
    @p_renglon_bono,
    @p_ticket,
    @p_ticket_id,
    @p_importe_paciente

SELECT @return_copago_value
";
                // The selected return value is read and discarded, so a failure code from the
                // procedure raises no exception here.
                _connection.QuerySingle<int>(query, bono);
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }
    }
}
