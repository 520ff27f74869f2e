/*
 * Reads and writes reception queue tickets in RecepcionColaIO's RecepcionCola table, with each
 * ticket's state history in RecepcionColaEstado. Reads go through HaceGet or HaceGetHistorico.
 * HaceGet joins only each ticket's newest state row. HaceGetHistorico returns one row per state.
 * Both add patient, appointment, agenda, schedule and coverage data, and map the appointment part
 * into a CitaDTO. GetColas filters the current queue and puts patients aged 2 or under or 70 or
 * over first. InsertNuevoTurno numbers each new ticket per day, site and letter, and UpdateEstado
 * rewrites a ticket and appends a state row.
 */
using Zenmevo.Webfeel.IO.DTOs;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Turnos
{
    /// <summary>
    /// Every query uses the connection from the base IO class and passes its optional transaction,
    /// so calls can run inside an outer transaction.
    /// </summary>
    public class RecepcionColaIO : IO
    {
        public RecepcionColaIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        /// <summary>
        /// The id is an int formatted with the invariant culture, so it is inlined as plain digits,
        /// e.g. 1234. Single throws when no row matches, and also when the joins return more than
        /// one row for that ticket.
        /// </summary>
        public RecepcionColaItem Get(int id, bool useCollate = false)
        {
            return HaceGet($" WHERE rc.Id = {id.ToString(CultureInfo.InvariantCulture)}", null, useCollate: useCollate).Single();
        }

        public IEnumerable<RecepcionColaItem> GetByCita(int IdCita, bool useCollate = false)
        {
            return HaceGet(" WHERE rc.IdCita = @IdCita", new { IdCita }, useCollate: useCollate);
        }

        /// <summary>
        /// Same filter as GetByCita but over the full history: a ticket with three state changes
        /// comes back three times, once per state, ordered by FechaEstado.
        /// </summary>
        public IEnumerable<RecepcionColaItem> GetByCitaHistorico(int IdCita, bool useCollate = false)
        {
            return HaceGetHistorico(" WHERE rc.IdCita = @IdCita", new { IdCita }, useCollate: useCollate);
        }

        /// <summary>
        /// Each non-null argument adds one AND condition, and with no arguments the whole queue is
        /// returned. Estado and FechaEstado filters test only the latest state, because HaceGet
        /// joins just that row. useCollate is not passed here, so the coverage joins use the
        /// default collation.
        /// </summary>
        public IEnumerable<RecepcionColaItem> GetColas(
            int? idSede = null,
            IEnumerable<string> estados = null,
            int? idRecepcion = null,
            int? idPaciente = null,
            DateTime? desde = null,
            DateTime? hasta = null)
        {

            var filtrosDinamicos = new List<string>();

            // Ids are inlined as invariant-culture digits, so no culture-specific separators reach
            // the SQL.
            if (idSede != null)
                filtrosDinamicos.Add($"rc.IdSede = {idSede.Value.ToString(CultureInfo.InvariantCulture)}");

            // The list itself travels as the @Estados parameter and is expanded into the IN list
            // by the query call.
            if (estados != null)
                filtrosDinamicos.Add("re.Estado IN @Estados");

            if (idRecepcion != null)
                filtrosDinamicos.Add($"rc.IdRecepcion = {idRecepcion.Value.ToString(CultureInfo.InvariantCulture)}");

            if (idPaciente != null)
                filtrosDinamicos.Add($"rc.IdPaciente = {idPaciente.Value.ToString(CultureInfo.InvariantCulture)}");

            // The "s" format writes yyyy-MM-ddTHH:mm:ss with no fraction, so the bound is cut to
            // the whole second.
            if (desde != null)
                filtrosDinamicos.Add($"re.FechaEstado >= '{desde:s}'");

            // Because of that cut, a state stamped half a second after the named second is greater
            // than the bound and is left out.
            if (hasta != null)
                filtrosDinamicos.Add($"re.FechaEstado <= '{hasta:s}'");

            // When estados is null, Estados is also null, but no condition refers to it then.
            var pars = new { Estados = estados?.ToList() };

            // With no filters the clause is empty and no WHERE is emitted.
            var clausulaWhere = filtrosDinamicos.Count > 0 ? " WHERE " + string.Join(" AND ", filtrosDinamicos) : "";

            var items = HaceGet(clausulaWhere, pars);

            // A ticket is preferential when the first patient's age is known, not below 0, and at
            // most 2 or at least 70. Example with ages 1, 40, 75 and unknown: 1 and 75 come first
            // by FechaGenerado, then 40 and unknown by FechaGenerado.
            var preferenciales = items.Where(i => {
                // The age is null when the ticket has no Cita or the appointment has no patients,
                // and then the ticket is not preferential.
                var edad = i.Cita?.Pacientes.FirstOrDefault()?.Edad;
                return edad != null
                && edad > -1
                && (edad <= 2 || edad >= 70); 
            }
            ).OrderBy(i => i.FechaGenerado);

            // ToList fixes the preferential order. The deferred query runs again inside Except
            // below, over the same buffered item instances.
            var resultado = preferenciales.ToList();

            // Except removes the preferential items using the item type's equality and yields each
            // remaining item once.
            resultado.AddRange(items.Except(preferenciales).OrderBy(i => i.FechaGenerado));

            // The order comes only from these two sorts, since the SQL has no ORDER BY.
            return resultado;
        }

        /// <summary>
        /// clausulaWhere is appended verbatim after the joins, so it must start with " WHERE" or be
        /// empty, and pars supplies its @ parameters.
        /// </summary>
        protected IEnumerable<RecepcionColaItem> HaceGet(string clausulaWhere, object pars, bool useCollate = false)
        {
            // READ UNCOMMITTED and NOLOCK let rows from uncommitted transactions appear. The state
            // join picks the row with the highest Id per ticket. Columns before ID_CITA_NUM fill
            // RecepcionColaItem and the rest fill CitaDTO, so a new ticket column must go before
            // it; patient name, DOB and sex are selected on both sides for this reason. useCollate
            // compares EntityID under Latin1_General_CI_AI, letting it match DWCitas columns of
            // another collation, ignoring case and accents.
            var query = $@"
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

SELECT rc.[Id]
	,rc.[FechaGenerado]
	,rc.[IdSede]
	,rc.[Servicio]
	,rc.[IdRecepcion]
	,rc.[Letra]
	,rc.[NroOrden]
	,re.[Estado]
	,re.[FechaEstado]
	,re.[IdPuesto]
	,rc.[IdPaciente]
	,rc.[IdCita]
	,rc.[ExtraInfo]
	,Person.Names  + ' ' + Person.SurNames PacienteDescrip
	,Person.Names PacienteNames
	,Person.SurNames PacienteSurNames
    ,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else null end as PacienteDOB
    ,Person.Sex PacienteSexo
    ,Person.EntityID PacienteEntityID

	, Citas.ID_CITA_NUM
	, Citas.ID_AGENDA_NUM
	, Citas.PAC_PACIENTE_NUM
	, Citas.FECHA_F
	, Citas.HORA_H
	, Citas.ORDEN_N
	, Citas.CIT_INTERCONSULTA_NUM
	, Citas.PRIMERA_VEZ
	, Citas.ESC_ESTADO_CITA
	, Citas.FechaHora_Estado_DT
	, Citas.ESPONTANEA_SN
	, Citas.FECHA_REAL_F
	, Citas.HORA_REAL_H
	, Citas.ORIGEN
	, Citas.PROCEDE
	, Citas.OBSERVACION_CORTA
	, Citas.SOBRETURNO_SN
	, Citas.USU_Usuario
	, Citas.HORA_TO_H
	, Citas.SLOTS
	, Citas.FormaAtencion

	,[DWCitas].idTransaccion
	,[DWCitas].IDClient
	,[DWCitas].IDPlan
	,[DWCitas].ServiceID
	,[DWCitas].idCitaExterna
	,[DWCitas].Especialidad
	,[DWCitas].Mensajeria
	,[DWCitas].NroAfiliado
	,cob.EntRoleID		CoberturaID
	,dbo.valores('DENOMINACION', cob.ConsolidatedXML)	ClientDescrip
	,pla.EntRoleID		PlanID
	,dbo.valores('PLAN', pla.ConsolidatedXML)			PlanDescrip

--  Datos de la agenda
	,ae.[EFE_EFECTOR_NUM]
	,ae.[ID_SEDE_NUM]
	,cast(ae.ESP_ESPECIALIDAD as int) ESP_ESPECIALIDAD
	,cast(ae.ESP_ESPECIALIDAD2 as int) ESP_ESPECIALIDAD2
	,cast(ae.ESP_ESPECIALIDAD3 as int) ESP_ESPECIALIDAD3

-- Datos del paciente
	,Person.SurNames + ' ' + Person.Names DescripPaciente
    ,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else null end as DOB
    ,Person.Sex Sexo
-- Datos de la Especialidad de la cita
    , dbo.valores('DESCRIPCION', esp.ConsolidatedXML) DescripEspecialidadCita
-- Datos de la Especialidades de la agenda
    , dbo.valores('DESCRIPCION', esp1.ConsolidatedXML) DescripEspecialidad1
    , dbo.valores('DESCRIPCION', esp2.ConsolidatedXML) DescripEspecialidad2
    , dbo.valores('DESCRIPCION', esp3.ConsolidatedXML) DescripEspecialidad3
-- Datos del esquema
	,ee.ID_ESE_NUM
	,ee.[DIA_N]
	,ee.[HORA_DESDE_H]
	,ee.[HORA_HASTA_H]
	,ee.[ID_ESPACIO_FISICO_NUM]
	,ee.[VIGENCIA_DESDE_F]
	,ee.[VIGENCIA_HASTA_F]
	,ee.[FRECUENCIA_N]
	,ee.[Sobreturnos]
	,ee.[ConsDesde]
	,ee.[ConsHasta]
-- Datos del espacio físico
	,ef.Descripcion		EF_Descripcion
	,ef.Codigo			EF_Codigo

FROM [dbo].[RecepcionCola] rc WITH (NOLOCK)
INNER JOIN RecepcionColaEstado re WITH (NOLOCK) ON re.Id = (
	SELECT TOP 1 Id FROM RecepcionColaEstado WITH (NOLOCK) WHERE IdRecepcionCola = rc.Id ORDER BY Id DESC
)
LEFT OUTER JOIN Citas WITH (NOLOCK) ON rc.IdCita = Citas.ID_CITA_NUM

LEFT JOIN [AGENDA_EFECTORES] ae WITH (NOLOCK) ON CITAS.ID_AGENDA_NUM = ae.ID_AGENDA_NUM 
LEFT JOIN [DWCitas] WITH (NOLOCK) On Citas.id_cita_num = DWCitas.idcita
LEFT JOIN esquemas_efectores ee WITH (NOLOCK) on ee.ID_ESE_NUM = (
	SELECT TOP 1 e.ID_ESE_NUM FROM esquemas_efectores e WITH (NOLOCK)
	WHERE e.AGE_AGENDA_NUM = ae.id_agenda_num AND DATEPART (DW , CITAS.FECHA_F) = e.DIA_N 
	AND (CITAS.HORA_H between e.HORA_DESDE_H AND e.HORA_HASTA_H OR CITAS.SOBRETURNO_SN = 'S')
	AND (e.[VIGENCIA_HASTA_F] IS NULL OR e.[VIGENCIA_HASTA_F] >= CITAS.FECHA_F)
	AND (e.[VIGENCIA_DESDE_F] IS NULL OR e.[VIGENCIA_DESDE_F] <= CITAS.FECHA_F)
	ORDER BY 
		-- CRITERIO 1: prioridad al esquema que coincide por hora
		CASE WHEN CITAS.HORA_H BETWEEN e.HORA_DESDE_H AND e.HORA_HASTA_H THEN 1 ELSE 0 END DESC,
		-- CRITERIO 2: prioridad a esquemas que tengan espacio físico asignado (evita null en LlamarPorMedico para sobreturnos)
		CASE WHEN e.ID_ESPACIO_FISICO_NUM IS NOT NULL THEN 1 ELSE 0 END DESC,
		-- CRITERIO 3: comportamiento original - Tomamos el mas nuevo si es que cargaron superpuestos
		ID_ESE_NUM DESC
)
 Left Join ESPACIOS_FISICOS ef WITH (NOLOCK) on ef.ID_ESPACIO_FISICO_NUM = ee.ID_ESPACIO_FISICO_NUM
 LEFT JOIN EntityRole WITH (NOLOCK) On rc.[IdPaciente] = EntityRole.EntRoleID
 LEFT JOIN Person WITH (NOLOCK) On EntityRole.EntityID = Person.EntityID
 LEFT JOIN EntityRole esp WITH (NOLOCK) on esp.EntRoleID = [DWCitas].Especialidad
 LEFT JOIN EntityRole esp1 WITH (NOLOCK) on esp1.EntRoleID = cast(ae.ESP_ESPECIALIDAD as int)	-- Casteamos para optimizar en bases de datos viejas donde la especialidad es del tipo IDAlfa
 LEFT JOIN EntityRole esp2 WITH (NOLOCK) on (ae.ESP_ESPECIALIDAD2 is not null and esp2.EntRoleID = cast(ae.ESP_ESPECIALIDAD2 as int))	-- Casteamos para optimizar en bases de datos viejas donde la especialidad es del tipo IDAlfa
 LEFT JOIN EntityRole esp3 WITH (NOLOCK) on (ae.ESP_ESPECIALIDAD3 is not null and esp3.EntRoleID = cast(ae.ESP_ESPECIALIDAD3 as int))	-- Casteamos para optimizar en bases de datos viejas donde la especialidad es del tipo IDAlfa
 LEFT JOIN EntityRole cob WITH (NOLOCK) on cob.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI" : "")} = [DWCitas].IDClient and cob.RoleID = [DWCitas].ClientrolID
 LEFT JOIN EntityRole pla WITH (NOLOCK) on pla.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI" : "")} = [DWCitas].IDPlan and pla.RoleID = [DWCitas].PlanRolID
{clausulaWhere}";

            // The multi-mapping call splits each row at ID_CITA_NUM. When c is null, Cita is set
            // to null; otherwise it is built with ToCita.
            return _connection.Query<RecepcionColaItem, CitaDTO, RecepcionColaItem>(query, (i, c) => {
                i.Cita = c?.ToCita();
                return i;
            }, pars, _transaction, true, "ID_CITA_NUM");
        }

        /// <summary>
        /// The WHERE text lands before the trailing ORDER BY FechaEstado, so callers pass only the
        /// filter.
        /// </summary>
        protected IEnumerable<RecepcionColaItem> HaceGetHistorico(string clausulaWhere, object pars, bool useCollate = false)
        {
            // This query differs from HaceGet in four ways. It joins every state row, not just the
            // newest. It uses default locking, without dirty reads. The schedule subquery picks
            // only the newest matching scheme. The specialty joins compare without int casts.
            var query = $@"
SELECT rc.[Id]
	,rc.[FechaGenerado]
	,rc.[IdSede]
	,rc.[Servicio]
	,rc.[IdRecepcion]
	,rc.[Letra]
	,rc.[NroOrden]
	,re.[Estado]
	,re.[FechaEstado]
	,re.[IdPuesto]
	,rc.[IdPaciente]
	,rc.[IdCita]
	,rc.[ExtraInfo]
	,Person.Names  + ' ' + Person.SurNames PacienteDescrip
	,Person.Names PacienteNames
	,Person.SurNames PacienteSurNames
    ,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else null end as PacienteDOB
    ,Person.Sex PacienteSexo
    ,Person.EntityID PacienteEntityID

	, Citas.ID_CITA_NUM
	, Citas.ID_AGENDA_NUM
	, Citas.PAC_PACIENTE_NUM
	, Citas.FECHA_F
	, Citas.HORA_H
	, Citas.ORDEN_N
	, Citas.CIT_INTERCONSULTA_NUM
	, Citas.PRIMERA_VEZ
	, Citas.ESC_ESTADO_CITA
	, Citas.FechaHora_Estado_DT
	, Citas.ESPONTANEA_SN
	, Citas.FECHA_REAL_F
	, Citas.HORA_REAL_H
	, Citas.ORIGEN
	, Citas.PROCEDE
	, Citas.OBSERVACION_CORTA
	, Citas.SOBRETURNO_SN
	, Citas.USU_Usuario
	, Citas.HORA_TO_H
	, Citas.SLOTS
	, Citas.FormaAtencion

	,[DWCitas].idTransaccion
	,[DWCitas].IDClient
	,[DWCitas].IDPlan
	,[DWCitas].ServiceID
	,[DWCitas].idCitaExterna
	,[DWCitas].Especialidad
	,[DWCitas].Mensajeria
	,[DWCitas].NroAfiliado
	,cob.EntRoleID		CoberturaID
	,dbo.valores('DENOMINACION', cob.ConsolidatedXML)	ClientDescrip
	,pla.EntRoleID		PlanID
	,dbo.valores('PLAN', pla.ConsolidatedXML)			PlanDescrip

--  Datos de la agenda
	,ae.[EFE_EFECTOR_NUM]
	,ae.[ID_SEDE_NUM]
	,cast(ae.ESP_ESPECIALIDAD as int) ESP_ESPECIALIDAD
	,cast(ae.ESP_ESPECIALIDAD2 as int) ESP_ESPECIALIDAD2
	,cast(ae.ESP_ESPECIALIDAD3 as int) ESP_ESPECIALIDAD3

-- Datos del paciente
	,Person.SurNames + ' ' + Person.Names DescripPaciente
    ,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else null end as DOB
    ,Person.Sex Sexo
-- Datos de la Especialidad de la cita
    , dbo.valores('DESCRIPCION', esp.ConsolidatedXML) DescripEspecialidadCita
-- Datos de la Especialidades de la agenda
    , dbo.valores('DESCRIPCION', esp1.ConsolidatedXML) DescripEspecialidad1
    , dbo.valores('DESCRIPCION', esp2.ConsolidatedXML) DescripEspecialidad2
    , dbo.valores('DESCRIPCION', esp3.ConsolidatedXML) DescripEspecialidad3
-- Datos del esquema
	,ee.ID_ESE_NUM
	,ee.[DIA_N]
	,ee.[HORA_DESDE_H]
	,ee.[HORA_HASTA_H]
	,ee.[ID_ESPACIO_FISICO_NUM]
	,ee.[VIGENCIA_DESDE_F]
	,ee.[VIGENCIA_HASTA_F]
	,ee.[FRECUENCIA_N]
	,ee.[Sobreturnos]
	,ee.[ConsDesde]
	,ee.[ConsHasta]
-- Datos del espacio físico
	,ef.Descripcion		EF_Descripcion
	,ef.Codigo			EF_Codigo

FROM [dbo].[RecepcionCola] rc
INNER JOIN RecepcionColaEstado re ON re.IdRecepcionCola = rc.Id
LEFT OUTER JOIN Citas ON rc.IdCita = Citas.ID_CITA_NUM

LEFT JOIN [AGENDA_EFECTORES] ae ON CITAS.ID_AGENDA_NUM = ae.ID_AGENDA_NUM 
LEFT JOIN [DWCitas]      On Citas.id_cita_num = DWCitas.idcita
LEFT JOIN esquemas_efectores ee on ee.ID_ESE_NUM = (
	SELECT TOP 1 e.ID_ESE_NUM FROM esquemas_efectores e
	WHERE e.AGE_AGENDA_NUM = ae.id_agenda_num AND DATEPART (DW , CITAS.FECHA_F) = e.DIA_N 
	AND (CITAS.HORA_H between e.HORA_DESDE_H AND e.HORA_HASTA_H OR CITAS.SOBRETURNO_SN = 'S')
	AND (e.[VIGENCIA_HASTA_F] IS NULL OR e.[VIGENCIA_HASTA_F] >= CITAS.FECHA_F)
	AND (e.[VIGENCIA_DESDE_F] IS NULL OR e.[VIGENCIA_DESDE_F] <= CITAS.FECHA_F)
	ORDER BY ID_ESE_NUM DESC	-- Tomamos el mas nuevo si es que cargaron superpuestos
)
 Left Join ESPACIOS_FISICOS ef on ef.ID_ESPACIO_FISICO_NUM = ee.ID_ESPACIO_FISICO_NUM
 LEFT JOIN EntityRole     On rc.[IdPaciente] = EntityRole.EntRoleID
 LEFT JOIN Person         On EntityRole.EntityID = Person.EntityID
 LEFT JOIN EntityRole esp on esp.EntRoleID = [DWCitas].Especialidad
 LEFT JOIN EntityRole esp1 on esp1.EntRoleID = ae.ESP_ESPECIALIDAD
 LEFT JOIN EntityRole esp2 on (ae.ESP_ESPECIALIDAD2 is not null and esp2.EntRoleID = ae.ESP_ESPECIALIDAD2)
 LEFT JOIN EntityRole esp3 on (ae.ESP_ESPECIALIDAD3 is not null and esp3.EntRoleID = ae.ESP_ESPECIALIDAD3)
 LEFT JOIN EntityRole cob on cob.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI" : "")} = [DWCitas].IDClient and cob.RoleID = [DWCitas].ClientrolID
 LEFT JOIN EntityRole pla on pla.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI" : "")}= [DWCitas].IDPlan and pla.RoleID = [DWCitas].PlanRolID
{clausulaWhere}
ORDER BY
	FechaEstado
";

            return _connection.Query<RecepcionColaItem, CitaDTO, RecepcionColaItem>(query, (i, c) => {
                i.Cita = c?.ToCita();
                return i;
            }, pars, _transaction, true, "ID_CITA_NUM");
        }

        /// <summary>
        /// Every @ name in the batch is read from the item's properties, including NroOrden, whose
        /// incoming value is overwritten.
        /// </summary>
        public RecepcionColaItem InsertNuevoTurno(RecepcionColaItem item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            // NroOrden is one more than the highest for the same calendar day of FechaGenerado,
            // the same IdSede and the same Letra, or 1 when none exist. With A tickets 1 to 7
            // today the next A is 8, and the next day restarts at 1. SERIALIZABLE plus UPDLOCK,
            // HOLDLOCK keep that range locked until commit, so concurrent inserts cannot read the
            // same maximum. SCOPE_IDENTITY links the first state row, which stores no IdPuesto or
            // Comentarios.
            var query = $@"
--declare @FechaGenerado as datetime = getdate()
--declare @IdSede as int = 387126
--declare @Servicio as varchar(50) = ''
--declare @Letra as varchar(50) = 'A'
--declare @NroOrden as int
--declare @Estado as varchar(50) = ''
--declare @FechaEstado as datetime = getdate()
--declare @IdCita as int = null
--declare @ExtraInfo as varchar(50) = null

SET TRANSACTION ISOLATION LEVEL SERIALIZABLE
begin tran

set @NroOrden = isnull((SELECT MAX(NroOrden) + 1 FROM [dbo].[RecepcionCola] WITH (UPDLOCK, HOLDLOCK) WHERE CAST(FechaGenerado as date) = CAST(@FechaGenerado as date) AND IdSede = @IdSede AND Letra = @Letra), 1)

INSERT INTO [dbo].[RecepcionCola]
	([FechaGenerado]
	,[IdSede]
	,[Servicio]
	,[IdRecepcion]
	,[Letra]
	,[NroOrden]
	,[IdPaciente]
	,[IdCita]
	,[ExtraInfo])
VALUES 
	(@FechaGenerado
	,@IdSede
	,@Servicio
	,@IdRecepcion
	,@Letra
	,@NroOrden
	,@IdPaciente
	,@IdCita
	,@ExtraInfo)

declare @IdRecepcionCola as int = SCOPE_IDENTITY()

INSERT INTO [dbo].[RecepcionColaEstado]
           ([IdRecepcionCola]
           ,[Estado]
           ,[FechaEstado])
     VALUES
           (@IdRecepcionCola
           ,@Estado
           ,@FechaEstado)

commit

select @NroOrden NroOrden, @IdRecepcionCola Id

";

            // The batch ends with one select, so exactly one row is expected.
            var res = _connection.QuerySingle(query, item, _transaction);

            // Copies the generated Id and sequence number back into the caller's item, which is
            // returned.
            item.Id = (int)res.Id;
            item.NroOrden = res.NroOrden;

            return item;
        }

        /// <summary>
        /// Overwrites every RecepcionCola column from item, then appends a state row with IdPuesto
        /// and Comentarios, keeping earlier states. HaceGet treats the state row with the highest
        /// Id as current. The INSERT runs whether or not the UPDATE matched a row.
        /// </summary>
        public void UpdateEstado(RecepcionColaItem item)
        {
            var query = $@"
UPDATE [dbo].[RecepcionCola]
SET [FechaGenerado] = @FechaGenerado
,[IdSede] = @IdSede
,[Servicio] = @Servicio
,[IdRecepcion] = @IdRecepcion
,[Letra] = @Letra
,[NroOrden] = @NroOrden
,[IdPaciente] = @IdPaciente
,[IdCita] = @IdCita
,[ExtraInfo] = @ExtraInfo

WHERE Id = @Id

INSERT INTO [dbo].[RecepcionColaEstado]
	([IdRecepcionCola]
	,[Estado]
	,[FechaEstado]
	,[IdPuesto]
	,[Comentarios])
	VALUES
	(@Id
	,@Estado
	,@FechaEstado
	,@IdPuesto
	,@Comentarios)
";

            // Both statements run in one batch and share _transaction when one was given.
            _connection.Execute(query, item, _transaction);
        }
    }
}
