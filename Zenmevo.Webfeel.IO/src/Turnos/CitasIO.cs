/*
 * Reads and writes appointment rows (CITAS) and their DWCitas rows through Dapper, on the
 * connection and optional transaction given to the constructor. Get builds one SQL statement in
 * steps: base columns, then column blocks and matching join blocks chosen by flags in the
 * criteria, then the shared WHERE from GetClausulaWhere, ordering and optional paging. It then
 * folds the rows into one Cita per ID. GetCount and the grouped report queries reuse
 * GetClausulaWhere, so a filter added there reaches all of them, but it only runs where that query
 * joins the aliases the filter names. The write methods insert, update, change state (also writing
 * history rows and touching the rows whose CIT_INTERCONSULTA_NUM points at the cita) and delete.
 */
using Dapper;
using Zenmevo.Webfeel.IO.DTOs;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO.Turnos
{
	/// <summary>
	/// Every statement runs on the _connection and _transaction kept by the IO base, so all calls
	/// on one instance share that transaction when one was given.
	/// </summary>
	public class CitasIO : IO
	{
        /// <summary>
        /// Constructor. Usar el mismo connection/transaction para todos los métodos de IO!
        /// </summary>
        public CitasIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        #region Métodos públicos
        /// <summary>
        /// Only the DWCitas coverage and plan joins read useCollate; sedesView is not read by the
        /// body. Each optional column block added below has a join block of the same flag further
        /// down, and the two must stay keyed to the same condition or the SQL names an alias that
        /// was never joined.
        /// </summary>
        public IEnumerable<Cita> Get(CriterioBuscaCitasDTO criterio, bool sedesView = false, bool useCollate=false)
        {
            if (criterio == null)
            {
                throw new ArgumentNullException(nameof(criterio));
            }
            // These columns are always selected. The agenda is LEFT joined, so a cita with no
            // matching AGENDA_EFECTORES row still comes back, with null agenda fields.
            string sql = @"
SELECT Citas.[ID_CITA_NUM]
	,Citas.[PAC_PACIENTE_NUM]
	,Citas.[PAT_PACIENTE_NUM]
	,Citas.[ID_AGENDA_NUM]
	,Citas.[FECHA_F]
	,Citas.[HORA_H]
	,Citas.[FECHA_REAL_F]
	,Citas.[HORA_REAL_H]
	,Citas.[PRIMERA_VEZ]
	,Citas.[ESC_ESTADO_CITA]
	,Citas.[FechaHora_Estado_DT]
	,Citas.[ESPONTANEA_SN]
	,Citas.[SOBRETURNO_SN]
	,Citas.[SLOTS]
	,Citas.[OBSERVACION_CORTA]
	,Citas.[USU_Usuario]
	,Citas.[FormaAtencion]
	,Citas.[ORIGEN]
	,[DWCitas].idTransaccion
	,[DWCitas].IDClient
	,[DWCitas].IDPlan
	,[DWCitas].ServiceID
    ,[DWCitas].idCitaExterna
	,[DWCitas].Especialidad
	,[DWCitas].Mensajeria
	,[DWCitas].XMLData
	,[DWCitas].NroAfiliado

--  Datos de la agenda
	,ae.[EFE_EFECTOR_NUM]
	,ae.[ID_SEDE_NUM]
	,cast(ae.ESP_ESPECIALIDAD as int) ESP_ESPECIALIDAD
	,cast(ae.ESP_ESPECIALIDAD2 as int) ESP_ESPECIALIDAD2
	,cast(ae.ESP_ESPECIALIDAD3 as int) ESP_ESPECIALIDAD3
	,ae.FRECUENCIA_N	FRECUENCIA_AGENDA
";

            // Aliases Person, pag, sede, esp, esp1 to esp3, cob and pla come from the
            // Descripciones join block. Each specialty description uses DESCRIPCION and falls back
            // to NAME when DESCRIPCION is null or only blanks after rtrim.
            if (criterio.TraerDatos.HasFlag(TraerDatos.Descripciones))
            {
                sql += @"
-- Datos del paciente
	,Person.SurNames	SurnamesPaciente
	,Person.Names		NamesPaciente
--	,Person.SurNames + ' ' + Person.Names					DescripPaciente
-- Datos de la sede de la cita
    , dbo.valores('DENOMINACION', sede.ConsolidatedXML)		DescripSede
-- Datos de la Especialidad de la cita
    --, dbo.valores('DESCRIPCION', esp.ConsolidatedXML)		DescripEspecialidadCita
	, case when isnull(rtrim(dbo.valores('DESCRIPCION', esp.ConsolidatedXML)),'') ='' then dbo.valores('NAME', esp.ConsolidatedXML) ELSE dbo.valores('DESCRIPCION', esp.ConsolidatedXML) END DescripEspecialidadCita
-- Datos de la Especialidades de la agenda
    --, dbo.valores('DESCRIPCION', esp1.ConsolidatedXML)		DescripEspecialidad1
    --, dbo.valores('DESCRIPCION', esp2.ConsolidatedXML)		DescripEspecialidad2
    --, dbo.valores('DESCRIPCION', esp3.ConsolidatedXML)		DescripEspecialidad3
    , case when isnull(rtrim(dbo.valores('DESCRIPCION', esp1.ConsolidatedXML)),'') ='' then dbo.valores('NAME', esp1.ConsolidatedXML) ELSE dbo.valores('DESCRIPCION', esp1.ConsolidatedXML) END DescripEspecialidad1
    , case when isnull(rtrim(dbo.valores('DESCRIPCION', esp2.ConsolidatedXML)),'') ='' then dbo.valores('NAME', esp2.ConsolidatedXML) ELSE dbo.valores('DESCRIPCION', esp2.ConsolidatedXML) END DescripEspecialidad2
    , case when isnull(rtrim(dbo.valores('DESCRIPCION', esp3.ConsolidatedXML)),'') ='' then dbo.valores('NAME', esp3.ConsolidatedXML) ELSE dbo.valores('DESCRIPCION', esp3.ConsolidatedXML) END DescripEspecialidad3
-- Datos del agendable
	,pag.SurNames SurNamesAgendable
	,pag.Names NamesAgendable
-- Descripción de la cobertura/plan
	,dbo.valores('DENOMINACION', cob.ConsolidatedXML)		ClientDescrip
	,dbo.valores('PLAN', pla.ConsolidatedXML)				PlanDescrip
	,cob.EntRoleID											CoberturaID
	,pla.EntRoleID											PlanID
";
            }

            // ee and ef are produced by the Esquemas OUTER APPLY and join; when no schema matches,
            // all of these columns are null.
            if (criterio.TraerDatos.HasFlag(TraerDatos.Esquemas))
            {
                sql += @"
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
	,ee.[FormaAtencion]
-- Datos del espacio físico
	,ef.Descripcion					EF_Descripcion
	,ef.Codigo						EF_Codigo
	,ef.[ID_TIPO_ESPACIO_FISICO_NUM]	EF_Tipo
";
            }

            // One receso ID per agenda specialty slot, plus the holiday ID, each null when nothing
            // matches; GetClausulaWhere's out-of-range filter tests these same aliases.
            if (criterio.TraerDatos.HasFlag(TraerDatos.RecesosYFeriados))
            {
                sql += @"
-- Datos de los recesos/feriados
	,recesos.ID_Receso_NUM					IDReceso
	,recesos2.ID_Receso_NUM					IDReceso2
	,recesos3.ID_Receso_NUM					IDReceso3
	,f.ID_Feriado							IDFeriado
";
            }

            if (criterio.TraerDatos.HasFlag(TraerDatos.FullNameUsuario))
            {
                sql += @"
-- FullName Del Usuario
	,u.Nombre								USU_UsuarioNombre
";
            }

            // Values from the session join, which also reads ee, so these columns need the
            // Esquemas flag set as well.
            if (criterio.TraerDatos.HasFlag(TraerDatos.Sesiones))
            {
                sql += @"
	, s.IdSesion
    , s.VigenciaDesde VIGENCIA_DESDE_SESION
    , s.VigenciaHasta VIGENCIA_HASTA_SESION
	,s.Confirmado ESTADO_CONFIRMADO_SESION 
				";
            }

            // Arrival time comes from the HEC apply added later under the same flag.
            if (criterio.incluirLlegada)
            {
                sql += @"
-- Selecciono horario de llegada si el estado pasó por 'C'
	, HEC.FECHAHORA_DT AS [FechaHoraLlegada]
				";
            }

            // Cancellation columns are always selected because the HECAN apply below is always
            // appended; both halves must stay unconditional together.
            sql += @"
			-- Datos de cancelación
				, HECAN.ID_Usuario AS [UsuarioCancelacion]
				, HECAN.NombreUsuario AS [UsuarioNombreCancelacion]
				, HECAN.MOT_MOTIVO AS [MotivoCancelacion]
				, HECAN.FECHAHORA_DT AS [FechaHoraCancelacion]
					";
            // Columns from the fh_estados aggregate added later under the same flag.
            if (criterio.incluirHistorialCitas)
            {
                sql += @"
	, fh_estados.fh_Preconfirmado    AS HoraPreconfirmado
	, fh_estados.fh_Presente         AS HoraPresente
	, fh_estados.fh_EnAtencion       AS HoraEnAtencion
	, fh_estados.fh_Atendido         AS HoraAtendido
	, fh_estados.retrasoPaciente     AS DemoraPaciente
	, fh_estados.tiempoEspera        AS TiempoEspera
	, fh_estados.tiempoConsulta      AS TiempoConsulta
	, fh_estados.tiempoTotal AS TiempoTotal
					";
            }
            // The agenda is a LEFT join here but an INNER join in GetCount, so Get can return
            // citas that GetCount does not count.
            sql += @"
FROM [Citas] 
LEFT JOIN [AGENDA_EFECTORES] ae ON CITAS.ID_AGENDA_NUM = ae.ID_AGENDA_NUM 
LEFT JOIN [DWCitas]      On Citas.id_cita_num = DWCitas.idcita
";
            if (criterio.TraerDatos.HasFlag(TraerDatos.Descripciones))
            {
                // Coverage and plan are matched on EntityID plus a fixed RoleID. With useCollate
                // the COLLATE Latin1_General_CI_AI clause makes that comparison case- and
                // accent-insensitive.
                sql += $@"
LEFT JOIN EntityRole     On Citas.PAC_PACIENTE_NUM = EntityRole.EntRoleID
LEFT JOIN Person         On EntityRole.EntityID = Person.EntityID
LEFT JOIN EntityRole erag On ae.EFE_EFECTOR_NUM = erag.EntRoleID
LEFT JOIN Person     pag  On erag.EntityID = pag.EntityID
LEFT JOIN EntityRole sede on sede.EntRoleID = [ae].ID_SEDE_NUM
LEFT JOIN EntityRole esp on esp.EntRoleID = [DWCitas].Especialidad
LEFT JOIN EntityRole esp1 on esp1.EntRoleID = ae.ESP_ESPECIALIDAD
LEFT JOIN EntityRole esp2 on esp2.EntRoleID = ae.ESP_ESPECIALIDAD2
LEFT JOIN EntityRole esp3 on esp3.EntRoleID = ae.ESP_ESPECIALIDAD3
LEFT JOIN EntityRole cob on DWCitas.IDClient = cob.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI " : "")} AND cob.RoleID =30
LEFT JOIN EntityRole pla on DWCitas.IDPlan = pla.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI " : "")}  AND pla.RoleID =34
";
            }

            if (criterio.TraerDatos.HasFlag(TraerDatos.Esquemas))
            {
                // The CROSS APPLY gives the weekday of the cita date; DATEPART(WEEKDAY) follows
                // the session's DATEFIRST setting and must agree with DIA_N. The OUTER APPLY picks
                // at most one schema of the agenda for that weekday that is valid on the date. The
                // cita must be a sobreturno, or its time must lie inside the schema hours on a
                // step of the schema's frequency, or the agenda's when the schema has none. Starts
                // after the cita time sort last (100000), so the nearest start at or before it
                // wins.
                sql += @"
CROSS APPLY (
  SELECT DATEPART(WEEKDAY, Citas.FECHA_F) AS DW
) d
OUTER APPLY (
  SELECT TOP (1)
         e.ID_ESE_NUM,
		 e.[DIA_N],
         e.ID_ESPACIO_FISICO_NUM,
         e.FRECUENCIA_N,
         e.Sobreturnos,
         e.ConsDesde,
         e.ConsHasta,
         e.FormaAtencion,
         e.HORA_DESDE_H,
		 e.[HORA_HASTA_H],	 
		 e.[VIGENCIA_DESDE_F],
		 e.[VIGENCIA_HASTA_F]
  FROM esquemas_efectores AS e
  WHERE e.AGE_AGENDA_NUM = ae.ID_AGENDA_NUM
    AND e.DIA_N = d.DW
    AND (
          Citas.SOBRETURNO_SN = 'S'
          OR (
               Citas.HORA_H BETWEEN e.HORA_DESDE_H AND e.HORA_HASTA_H
               AND (DATEDIFF(MINUTE, Citas.HORA_H, e.HORA_DESDE_H)
                    % ISNULL(e.FRECUENCIA_N, ae.FRECUENCIA_N)) = 0
             )
        )
    AND (e.VIGENCIA_DESDE_F IS NULL OR e.VIGENCIA_DESDE_F <= Citas.FECHA_F)
    AND (e.VIGENCIA_HASTA_F IS NULL OR e.VIGENCIA_HASTA_F >= Citas.FECHA_F)
  ORDER BY CASE
             WHEN DATEDIFF(MINUTE, Citas.HORA_H, e.HORA_DESDE_H) > 0 THEN 100000
             ELSE ABS(DATEDIFF(MINUTE, Citas.HORA_H, e.HORA_DESDE_H))
           END
) ee
Left Join ESPACIOS_FISICOS ef on ef.ID_ESPACIO_FISICO_NUM = ee.ID_ESPACIO_FISICO_NUM
";
            }

            if (criterio.TraerDatos.HasFlag(TraerDatos.RecesosYFeriados))
            {
                // Three joins, one per agenda specialty slot, each keeping one matching receso ID
                // from a TOP 1 subquery. A receso matches on the same efector, the same specialty
                // or a null one (any specialty), and the same sede or a null one. The cita's date
                // plus the hour and minute of HORA_H must also fall between the receso's start and
                // end, each built the same way; a null start or end date leaves that side open.
                sql += @"
--Verificar si la especialidad 1 cae en un receso
left join Recesos
	ON Recesos.ID_Receso_NUM = (SELECT TOP 1 ID_Receso_NUM from recesos R
	where AE.EFE_EFECTOR_NUM = R.EFE_EFECTOR_NUM 
    And (AE.ESP_ESPECIALIDAD  = R.ESP_Especialidad  Or  R.ESP_Especialidad is null)
    And (AE.ID_SEDE_NUM = R.Sede Or R.Sede is null)
	And (dateadd(mi,datepart(mi,R.HORA_DESDE_H),dateadd(hh,datepart(hh,R.HORA_DESDE_H),R.FECHA_DESDE_F)) <= ISNULL(dateadd(mi,datepart(mi,Citas.HORA_H),dateadd(hh,datepart(hh,Citas.HORA_H),Citas.FECHA_F)),R.FECHA_DESDE_F) OR R.FECHA_DESDE_F is null)
	And (dateadd(mi,datepart(mi,R.HORA_HASTA_H),dateadd(hh,datepart(hh,R.HORA_HASTA_H),R.FECHA_HASTA_F)) >= ISNULL(dateadd(mi,datepart(mi,Citas.HORA_H),dateadd(hh,datepart(hh,Citas.HORA_H),Citas.FECHA_F)),R.FECHA_HASTA_F) OR R.FECHA_HASTA_F is null)
	)
	--Verificar si la especialidad 2 cae en un receso
left join Recesos Recesos2
	ON Recesos2.ID_Receso_NUM = (SELECT TOP 1 ID_Receso_NUM from recesos R2
	where AE.EFE_EFECTOR_NUM = R2.EFE_EFECTOR_NUM 
	And (AE.ESP_ESPECIALIDAD2  = R2.ESP_Especialidad  Or  R2.ESP_Especialidad is null)
	And (AE.ID_SEDE_NUM = R2.Sede Or R2.Sede is null)
	And (dateadd(mi,datepart(mi,R2.HORA_DESDE_H),dateadd(hh,datepart(hh,R2.HORA_DESDE_H),R2.FECHA_DESDE_F)) <= ISNULL(dateadd(mi,datepart(mi,Citas.HORA_H),dateadd(hh,datepart(hh,Citas.HORA_H),Citas.FECHA_F)),R2.FECHA_DESDE_F) OR R2.FECHA_DESDE_F is null)
	And (dateadd(mi,datepart(mi,R2.HORA_HASTA_H),dateadd(hh,datepart(hh,R2.HORA_HASTA_H),R2.FECHA_HASTA_F)) >= ISNULL(dateadd(mi,datepart(mi,Citas.HORA_H),dateadd(hh,datepart(hh,Citas.HORA_H),Citas.FECHA_F)),R2.FECHA_HASTA_F) OR R2.FECHA_HASTA_F is null)
)

--Verificar si la especialidad 3 cae en un receso
left join Recesos Recesos3
	ON Recesos3.ID_Receso_NUM = (SELECT TOP 1 ID_Receso_NUM from recesos R3
	where AE.EFE_EFECTOR_NUM = R3.EFE_EFECTOR_NUM 
	And (AE.ESP_ESPECIALIDAD3  = R3.ESP_Especialidad  Or  R3.ESP_Especialidad is null)
	And (AE.ID_SEDE_NUM = R3.Sede Or R3.Sede is null)
	And (dateadd(mi,datepart(mi,R3.HORA_DESDE_H),dateadd(hh,datepart(hh,R3.HORA_DESDE_H),R3.FECHA_DESDE_F)) <= ISNULL(dateadd(mi,datepart(mi,Citas.HORA_H),dateadd(hh,datepart(hh,Citas.HORA_H),Citas.FECHA_F)),R3.FECHA_DESDE_F) OR R3.FECHA_DESDE_F is null)
	And (dateadd(mi,datepart(mi,R3.HORA_HASTA_H),dateadd(hh,datepart(hh,R3.HORA_HASTA_H),R3.FECHA_HASTA_F)) >= ISNULL(dateadd(mi,datepart(mi,Citas.HORA_H),dateadd(hh,datepart(hh,Citas.HORA_H),Citas.FECHA_F)),R3.FECHA_HASTA_F) OR R3.FECHA_HASTA_F is null)
)

-- Vemos si cae en feriado
left join Feriados F
	ON Citas.FECHA_F = F.Fecha
";
            }

            if (criterio.TraerDatos.HasFlag(TraerDatos.FullNameUsuario))
            {
                // COLLATE DATABASE_DEFAULT makes the two columns comparable when their collations
                // differ.
                sql += $@"
-- FullName Del Usuario
LEFT JOIN Usuarios	 u	 on u.ID_Usuario = Citas.USU_Usuario COLLATE DATABASE_DEFAULT
";
            }

            // The session join references ee.DIA_N and ee.HORA_*, so it only works when
            // TraerDatos.Esquemas is also set.
            if (criterio.TraerDatos.HasFlag(TraerDatos.Sesiones))
            {
                // A session matches when it has the same efector and patient and the cita's date
                // plus time falls inside its validity. It must also be confirmed or have the cita
                // inside its reserve window, and dbo.CorrespondePeriodicidad with 'M' and its
                // ocurrencia must return non-zero. The agenda must cover the session period, list
                // its specialty, be in state 'A' and share its sede. The session's weekday and
                // start time must fit the ee row, and that row must also be the highest-ID active
                // schema that covers the session and is aligned to its frequency.
                sql += $@"
left join SE_Sesion s on s.Efector = ae.EFE_EFECTOR_NUM
					--  Mismo Paciente
							AND s.Paciente = Citas.[PAC_PACIENTE_NUM]
					-- La cita está dentro del periodo de la sesion 
							and(s.VigenciaHasta IS NULL OR s.VigenciaHasta >= cast(citas.FECHA_F as datetime) + cast(citas.HORA_H as datetime))
							AND(s.VigenciaDesde IS NULL OR s.VigenciaDesde <= cast(citas.FECHA_F as datetime) + cast(citas.HORA_H as datetime))
					-- La sesion estpa confirmada o al menos la fecha de la cita cae en el perioso de reserva --- TODO AC
							AND(s.Confirmado = 1 OR((VigenciaDesdeReserva IS NULL OR VigenciaDesdeReserva <= cast(citas.FECHA_F as datetime) + cast(citas.HORA_H as datetime))

												  AND(VigenciaHastaReserva IS NULL OR VigenciaHastaReserva >= cast(citas.FECHA_F as datetime) + cast(citas.HORA_H as datetime))))
					--  Que caiga bien segun las repticiones
                              AND(dbo.CorrespondePeriodicidad(cast(citas.FECHA_F as datetime) + cast(citas.HORA_H as datetime), 'M', s.ocurrencia) <> 0)
							  
					-- Que la agenda de la cita se corresponda el periodo de la secion especialidad sede, hora de inicio  y dia de esquema
							 and ae.VIGENCIA_DESDE_F <= s.VigenciaDesde
							 and(ae.VIGENCIA_HASTA_F is null or ae.VIGENCIA_HASTA_F >= s.VigenciaHasta)
							and s.Especialidad in (ae.ESP_ESPECIALIDAD, ae.ESP_ESPECIALIDAD2, ae.ESP_ESPECIALIDAD3)
							and ae.ID_ESTADO_REGISTRO = 'A'
							and ae.ID_SEDE_NUM = s.Sede
							AND s.Dia = ee.DIA_N
							AND(s.HoraInicio  between  CAST(ee.HORA_DESDE_H AS TIME) and CAST(ee.HORA_HASTA_H AS TIME))
							-- NO SE VALIDA que la hora de inicio de la sesion caiga en frecuencia con los slots de la agenda/esquema 
							-- NO SE VALIDA Que esa agenda tenga un esquema que se abarque completo al periodo de la sesion 
							and ee.ID_ESE_NUM in ( select TOP 1 e.ID_ESE_NUM FROM esquemas_efectores e
										WHERE e.AGE_AGENDA_NUM = ae.id_agenda_num
											AND s.Dia = e.DIA_N
											AND(s.HoraInicio  between  CAST(e.HORA_DESDE_H AS TIME) and CAST(e.HORA_HASTA_H AS TIME))
											AND ((e.[VIGENCIA_HASTA_F] IS NULL OR e.[VIGENCIA_HASTA_F] >= s.VigenciaHasta)
											AND  (e.[VIGENCIA_DESDE_F] IS NULL OR e.[VIGENCIA_DESDE_F] <= s.VigenciaDesde))
											and e.ID_ESTADO_REGISTRO = 'A'
											--Verificar que los horarios sean múltiplos de la frecuencia
										 And((datediff(mi, s.HoraInicio, e.HORA_DESDE_H) % isNull(e.FRECUENCIA_N, ae.FRECUENCIA_N)) = 0)
										ORDER BY e.ID_ESE_NUM desC  --Tomamos el mas nuevo si es que cargaron superpuestos
										)
left join  SE_SesionExcepcion sex on sex.idsesion = s.idsesion
";
            }

            if (criterio.incluirLlegada)
            {
                // HEC takes the first history row, by lowest ID_CAMBIO_NUM, that moved the cita
                // into state 'C'; with none, FechaHoraLlegada is null.
                sql += $@"

OUTER APPLY (
	SELECT TOP (1) h.fechahora_dt
	FROM dbo.hist_estados_cita h
	WHERE h.cit_cita_num = citas.id_cita_num
		AND h.id_estado_cita_nuevo = 'C'
	ORDER BY h.ID_CAMBIO_NUM ASC
) HEC

				";
            }

            // HECAN takes the latest history row into state 'N', by highest ID_CAMBIO_NUM, with
            // the user's name when the user exists; with none, the cancellation columns are null.
            sql += $@"

			OUTER APPLY (
				SELECT TOP (1) h.ID_Usuario, h.MOT_MOTIVO, h.FECHAHORA_DT, u.Nombre AS NombreUsuario
				FROM dbo.hist_estados_cita h
				LEFT JOIN Usuarios u ON u.ID_Usuario = h.ID_Usuario COLLATE DATABASE_DEFAULT
				WHERE h.cit_cita_num = citas.id_cita_num
					AND h.id_estado_cita_nuevo = 'N'
				ORDER BY h.ID_CAMBIO_NUM DESC
			) HECAN

					";
            if (criterio.incluirHistorialCitas)
            {
                // MAX picks the latest time each of states K, C, E and A was entered, and the
                // minute differences chain them. Example: a cita at 10:00 with C at 10:12, E at
                // 10:30 and A at 10:50 gives DemoraPaciente 12, TiempoEspera 18, TiempoConsulta 20
                // and TiempoTotal 38. Early arrival gives a negative delay, and any missing state
                // makes the differences that use it null.
                sql += $@"
OUTER APPLY (
	SELECT
		MAX(CASE WHEN id_estado_cita_nuevo = 'K' THEN fechahora_dt END) AS fh_Preconfirmado,
		MAX(CASE WHEN id_estado_cita_nuevo = 'C' THEN fechahora_dt END) AS fh_Presente,
		MAX(CASE WHEN id_estado_cita_nuevo = 'E' THEN fechahora_dt END) AS fh_EnAtencion,
		MAX(CASE WHEN id_estado_cita_nuevo = 'A' THEN fechahora_dt END) AS fh_Atendido,
		DATEDIFF(mi, CAST(Citas.FECHA_F AS DATETIME) + CAST(Citas.HORA_H AS DATETIME), MAX(CASE WHEN id_estado_cita_nuevo = 'C' THEN fechahora_dt END)) AS retrasoPaciente,
		DATEDIFF(mi, MAX(CASE WHEN id_estado_cita_nuevo = 'C' THEN fechahora_dt END),
			MAX(CASE WHEN id_estado_cita_nuevo = 'E' THEN fechahora_dt END)) AS tiempoEspera,
		DATEDIFF(mi, MAX(CASE WHEN id_estado_cita_nuevo = 'E' THEN fechahora_dt END),
			MAX(CASE WHEN id_estado_cita_nuevo = 'A' THEN fechahora_dt END)) AS tiempoConsulta,
		DATEDIFF(mi, MAX(CASE WHEN id_estado_cita_nuevo = 'C' THEN fechahora_dt END),
			MAX(CASE WHEN id_estado_cita_nuevo = 'A' THEN fechahora_dt END)) AS tiempoTotal
	FROM dbo.hist_estados_cita (NOLOCK)
	WHERE cit_cita_num = Citas.ID_CITA_NUM
		AND id_estado_cita_nuevo IN ('K','C','E','A')
) fh_estados
					";
            }
            sql += GetClausulaWhere(criterio);
            // Sede IDs are joined into a literal list, e.g. [3, 7] gives "AND AE.[ID_SEDE_NUM] IN
            // (3,7)". This is appended with AND, so it relies on GetClausulaWhere having produced
            // a WHERE.
            if (criterio.Sedes != null && criterio.Sedes.Any())
            {
                String sedes = "";
                for (int i = 0; i < criterio.Sedes.Count(); i++)
                {
                    sedes = sedes + criterio.Sedes[i] + ",";
                }
                sedes = sedes.TrimEnd(',');

                sql = sql + " AND AE.[ID_SEDE_NUM] IN (" + sedes + ")";
            }
            // The ORDER BY is always added because SQL Server's OFFSET ... FETCH below cannot run
            // without one.
            sql += criterio.orderDescending ? " Order By CITAS.FECHA_F DESC, CITAS.HORA_H DESC " : " Order By CITAS.FECHA_F, CITAS.HORA_H ";
            // Paging applies only when neither start nor limit is -1; start 20 with limit 10
            // returns rows 21 to 30. It counts joined rows, and a cita with several DWCitas rows
            // uses several, so a page can fold into fewer citas than limit.
            if (criterio.start != -1 && criterio.limit != -1)
            {
                sql += $" offset {criterio.start} rows fetch next {criterio.limit} rows only ";
            }
            // Arrays go to Dapper as list parameters, for the IN @Empresas clause GetClausulaWhere
            // adds when Empresas is set without "*"; null stays null.
            var Empresas = criterio.Empresas?.ToArray();
            // Only these values are bound as parameters; IDs, sede lists, patient lists and S/N
            // flags were already written into the SQL text.
            var dtos = _connection.Query<CitaDTO>(sql, new
            {
                criterio.desde,
                criterio.hasta,
                criterio.fechaHora,
                Empresas,
                criterio.estados,
                criterio.excluirEstadosCita,
                criterio.origen,
                criterio.CitaFormaAtencion,
                criterio.EsquemaFormaAtencion,
                criterio.hora,
                criterio.Cobertura,
                criterio.GrupoCobertura,
                criterio.Plan,
                criterio.idPrestacion
            }, _transaction);
            // Rows are folded by ID_CITA_NUM. The first row of a cita builds it with ToCita, and
            // each later row with the same ID only adds its GetPrestacion result. That step casts
            // Prestaciones to List<CitaPrestacion>, so ToCita must leave a List there.
            var citas = new Dictionary<int, Cita>();
            foreach (var dto in dtos)
            {
                if(!citas.TryGetValue(dto.ID_CITA_NUM, out Cita cita))
                {
                    cita = dto.ToCita();
                    citas.Add(dto.ID_CITA_NUM, cita);
                }
                else
                {
                    ((List<CitaPrestacion>)cita.Prestaciones).Add(dto.GetPrestacion());
                }
            }
            return citas.Values.ToList();
		}

        /// <summary>
        /// Metodo para mostrar citas generadas en las BOT (Utilizada para reportes)
        /// </summary>
        public IEnumerable<CitaReporte> GetBot(CriterioBuscaCitasDTO criterio)
        {
            if (criterio == null)
            {
                throw new ArgumentNullException(nameof(criterio));
            }
            // Coverage and plan come from the patient's newest open relation (DateTo null, highest
            // idRelation) for each role ID. The tables are named with their databases, so the
            // statement relies on webfeelHC and webfeelTurnos sharing one server.
            var sql = @"
			SELECT   C.ID_CITA_NUM AS [IdCita], CONVERT(VARCHAR, C.FECHA_F, 105) + ' ' + CONVERT(VARCHAR, C.HORA_H, 108) AS [FechaTurno],
			CONVERT(VARCHAR, C.FECHA_REAL_F, 105) + ' ' + CONVERT(VARCHAR, C.HORA_REAL_H, 108) AS [FechaCreacionTurno],
			COALESCE(
				CAST(E_P.ConsolidatedXML AS XML).value('(/Patient/SurNames)[1]', 'NVARCHAR(MAX)') + ' ' + CAST(E_P.ConsolidatedXML AS XML).value('(/Patient/Names)[1]', 'NVARCHAR(MAX)'),
				CAST(E_P.ConsolidatedXML AS XML).value('(/Person/SurNames)[1]', 'NVARCHAR(MAX)')
			) AS [Paciente],
			COALESCE(
				CAST(E_P.ConsolidatedXML AS XML).value('(/Patient/Nro_Documento)[1]', 'NVARCHAR(MAX)'),
				CAST(E_P.ConsolidatedXML AS XML).value('(/Person/Nro_Documento)[1]', 'NVARCHAR(MAX)'),
				(SELECT TOP 1 CAST(Act.XMLData AS XML).value('(/ACT/DadosPessoais/NumDoc)[1]', 'NVARCHAR(MAX)') FROM Act INNER JOIN Participation P ON Act.ActID = P.ActID 
					WHERE Act.ActTypeID = 100 AND P.EntRoleID = Er_P.EntRoleID 
					ORDER BY Act.ActSequenceID desc)
				) AS [DNI],
			COALESCE(
			CAST(E_OS.ConsolidatedXML AS XML).value('(/CLIENTES/DENOMINACION)[1]', 'NVARCHAR(MAX)'),
			(SELECT TOP 1 CAST(Act.XMLData AS XML).value('(/ACT/DadosPessoais/Financiadora/@valueText)[1]', 'NVARCHAR(MAX)') FROM Act INNER JOIN Participation P
					ON Act.ActID = P.ActID WHERE Act.ActTypeID = 100 AND P.EntRoleID = Er_P.EntRoleID ORDER BY Act.ActSequenceID desc)
			) AS [Cobertura],
			COALESCE(
			CAST(E_Plan.ConsolidatedXML AS XML).value('(/PLANES/PLAN)[1]', 'NVARCHAR(MAX)'),
			(SELECT TOP 1 CAST(Act.XMLData AS XML).value('(/ACT/DadosPessoais/Planes/@valueText)[1]', 'NVARCHAR(MAX)') FROM Act INNER JOIN Participation P
					ON Act.ActID = P.ActID WHERE Act.ActTypeID = 100 AND P.EntRoleID = Er_P.EntRoleID ORDER BY Act.ActSequenceID desc)
			) AS [Plan],
			CAST(Er_A.ConsolidatedXML AS XML).value('(/ESPECIALIDAD/NAME)[1]', 'NVARCHAR(MAX)') AS [Especialidad],
			CAST(Er_S.ConsolidatedXML AS XML).value('(/SEDES/DENOMINACION)[1]', 'NVARCHAR(MAX)') AS [Sede]
			FROM webfeelTurnos.dbo.CITAS C
			--Relaciones para los datos del paciente
			INNER JOIN webfeelHC.dbo.EntityRole Er_P ON Er_P.EntRoleID = C.PAC_PACIENTE_NUM
			INNER JOIN webfeelHC.dbo.Entity E_P ON E_P.EntityID = Er_P.EntityID 
			--Relaciones para los datos de la OS
			LEFT JOIN webfeelHC.dbo.EntityRelation Ert_OS	ON Ert_OS.EntityRelatedID = E_P.EntityID 
															AND Ert_OS.idRelation = (SELECT TOP 1 er.idRelation FROM EntityRelation er 
																								WHERE er.EntityRelatedID = E_P.EntityID
																								AND er.RolID = 30
																								AND er.DateTo IS NULL
																								ORDER BY er.idRelation desc)
			LEFT JOIN webfeelHC.dbo.EntityRole Er_OS ON Er_OS.EntityID = Ert_OS.EntityID
			LEFT JOIN webfeelHC.dbo.Entity E_OS ON E_OS.EntityID = Er_OS.EntityID
			--Relaciones plan 
			LEFT JOIN webfeelHC.dbo.EntityRelation Ert_Plan ON Ert_Plan.EntityRelatedID = E_P.EntityID 
															AND Ert_Plan.idRelation = (SELECT TOP 1 er.idRelation FROM EntityRelation er
																									   WHERE er.EntityRelatedID = E_P.EntityID
																									   AND er.RolID = 34
																									   AND er.DateTo IS NULL
																									   Order BY er.idRelation desc)
			LEFT JOIN webfeelHC.dbo.Entity E_Plan ON E_Plan.EntityID = Ert_Plan.EntityID 
			--Relaciones agenda
			INNER JOIN [webfeelTurnos].[dbo].[AGENDA_EFECTORES] A ON A.ID_AGENDA_NUM = C.ID_AGENDA_NUM
			INNER JOIN webfeelHC.dbo.EntityRole Er_A ON Er_A.EntRoleID = A.ESP_ESPECIALIDAD
			----Relaciones sede
			INNER JOIN webfeelHC.dbo.EntityRole Er_S ON Er_S.EntRoleID = A.ID_SEDE_NUM
			WHERE USU_Usuario = (N'WhatsappBot')
			AND C.PAC_PACIENTE_NUM != 3245722
			";
            // Of the criteria, only desde and hasta are applied here, both inclusive on the
            // combined date and time.
            if (criterio.desde != null)
                sql += $" AND (cast(C.FECHA_F as datetime) + cast(C.HORA_H as datetime)) >= @desde ";
            if (criterio.hasta != null)
                sql += $" AND (cast(C.FECHA_F as datetime) + cast(C.HORA_H as datetime)) <= @hasta ";

            var citas = DapperIO.Query<CitaReporte>(_connection, sql, new
            {
                criterio.desde,
                criterio.hasta,
            }, _transaction);
            return citas.ToList();
        }

        /// <summary>
        /// Writes the first prestacion's coverage, plan, service and affiliate number, and the
        /// given provider, into the DWCitas row whose idTransaccion equals that prestacion's ID. A
        /// cita with no prestaciones writes nothing, and a null prestadorEntityID stores NULL in
        /// ProviderID. Cobertura, Plan and Prestacion are read without null checks, so each must be
        /// set.
        /// </summary>
        public void UpdatePrestacion(Cita cita, string prestadorEntityID = null)
        {
            if (cita == null)
            {
                throw new ArgumentNullException(nameof(cita));
            }
            var sql = @"
UPDATE
	[dbo].[DWCitas]
SET
	[IDClient] = @IDClient,
	[IDPlan] = @IDPlan,
	[ServiceID] = @ServiceID,
	[NroAfiliado] = @NroAFiliado,
	[ProviderID] = @prestadorEntityID
 WHERE
	idTransaccion = @idTransaccion
";
            if(cita.Prestaciones?.FirstOrDefault() is var prestacion && prestacion != null)
            {
                _connection.Execute(sql, new
                {
                    idTransaccion = prestacion.ID,
                    IDClient = prestacion.Cobertura.EntityID,
                    IDPlan = prestacion.Plan.EntityID,
                    ServiceID = prestacion.Prestacion.EntityID,
                    NroAfiliado = prestacion.NroAfiliado,
                    prestadorEntityID
                }, _transaction);
            }
        }

        /// <summary>
        /// Counts joined rows that pass GetClausulaWhere, so a cita with several DWCitas rows
        /// counts more than once. Unlike Get, it adds no Sedes list filter, ordering or paging.
        /// </summary>
        public int GetCount(CriterioBuscaCitasDTO criterio)
        {
            if(criterio == null)
            {
                throw new ArgumentNullException(nameof(criterio));
            }
            var sql = @"
SELECT COUNT (*)
FROM [Citas] 
INNER JOIN [AGENDA_EFECTORES] ae ON CITAS.ID_AGENDA_NUM = ae.ID_AGENDA_NUM 
LEFT JOIN [DWCitas]      On Citas.id_cita_num = DWCitas.idcita
";
            sql += GetClausulaWhere(criterio);
            var Empresas = criterio.Empresas?.ToArray();
            // The FueraRango, EsquemaFormaAtencion and GrupoCobertura filters need joins this
            // query lacks.
            return _connection.QuerySingle<int>(sql, new
            {
                criterio.desde,
                criterio.hasta,
                criterio.fechaHora,
                Empresas,
                criterio.estados,
                criterio.excluirEstadosCita,
                criterio.origen,
                criterio.CitaFormaAtencion,
                criterio.hora,
                criterio.Cobertura,
                criterio.GrupoCobertura,
                criterio.Plan,
                criterio.idPrestacion
            }, _transaction);
        }

        /// <summary>
        /// Lists the citas of one group value that have one computed state code. The inner derived
        /// table turns a null state into the text 'null' (description 'Asignado') and a 'C' cita
        /// whose FECHA_F is before now into 'AU' ('Ausente'). Pass codEstado as 'null' to get citas
        /// with no state. The switch adds one AND condition for the grouping, placed after
        /// GetClausulaWhere, which always ends in a WHERE.
        /// </summary>
        public async Task<IEnumerable<DetalleReporteDTO>> GetGroupedDetail(CriterioBuscaCitasDTO criterio, AgruparCitas agruparCitas, String idAgrupador, String codEstado)
        {
            var Joins = new List<string>();
            var clausulaFrom = new List<string>();

            // Example: AgruparCitas.Sede adds "AND AE.ID_SEDE_NUM = @idAgrupador", so idAgrupador
            // must hold a sede ID. For GrupoCobertura it must hold the group's description text.
            switch (agruparCitas)
            {
                case AgruparCitas.Agendable:
                    clausulaFrom.Add("AND AE.EFE_EFECTOR_NUM = @idAgrupador");
                    break;
                case AgruparCitas.Sede:
                    clausulaFrom.Add("AND AE.ID_SEDE_NUM = @idAgrupador");
                    break;
                case AgruparCitas.Especialidad:
                    clausulaFrom.Add("AND DWCitas.Especialidad = @idAgrupador");
                    break;
                case AgruparCitas.Cobertura:
                    clausulaFrom.Add("AND DWCitas.IDClient = @idAgrupador");
                    break;
                case AgruparCitas.Usuario:
                    clausulaFrom.Add("AND CITAS.USU_Usuario = @idAgrupador");
                    break;
                case AgruparCitas.GrupoCobertura:
                    clausulaFrom.Add("AND CAST(EG.ConsolidatedXML AS XML).value('(/GRUPOS/DESCRIPCION)[1]', 'varchar(256)') = @idAgrupador");
                    break;
            }

            // The ER and EG aliases are needed both by GetClausulaWhere's GrupoCobertura filter
            // and by the GrupoCobertura grouping condition, so either one adds these joins.
            if (criterio.GrupoCobertura != null || agruparCitas.HasFlag(AgruparCitas.GrupoCobertura))
            {
                Joins.Add("LEFT JOIN EntityRelation ER ON ER.EntityRelatedID = DWCitas.IDClient AND ER.RolID = 300");
                Joins.Add("LEFT JOIN Entity EG ON EG.EntityID = ER.EntityID");
            }

            var sql = $@"
				SELECT CONVERT(VARCHAR(10), CITAS.FECHA_F, 111) AS Fecha, CONVERT(VARCHAR(10), CAST(HORA_H AS TIME)) AS Hora,
				CAST(EC.ConsolidatedXML AS XML).value('(/CLIENTES/DENOMINACION)[1]', 'varchar(256)') AS Cobertura, 
				CAST(EP.ConsolidatedXML AS XML).value('(/PLANES/PLAN)[1]', 'varchar(256)') AS 'Plan', 
				CONCAT(P.Names, ' ', P.SurNames) AS Paciente, CITAS.USU_Usuario Tomador, CITAS.OBSERVACION_CORTA AS Observacion,
				CITAS.CodigoEstado, CITAS.DescripcionEstado, CITAS.PRIMERA_VEZ AS 'PrimeraVez', CITAS.FormaAtencion, CITAS.SOBRETURNO_SN AS 'Sobreturno' 
				FROM 
				(
					SELECT *,
					CASE 
						WHEN C.ESC_ESTADO_CITA IS NULL THEN 'null'
						ELSE 
						CASE 
							WHEN C.ESC_ESTADO_CITA = 'C' AND C.FECHA_F < GETDATE() THEN 'AU'
							ELSE C.ESC_ESTADO_CITA
						END 
					END AS CodigoEstado,
					CASE
						WHEN C.ESC_ESTADO_CITA IS NULL OR C.ESC_ESTADO_CITA = 'null' THEN 'Asignado'
						ELSE
						CASE
							WHEN C.ESC_ESTADO_CITA = 'C' AND C.FECHA_F < GETDATE() THEN 'Ausente'
							ELSE ECI.DESCRIPCION
						END
					END AS DescripcionEstado
					FROM CITAS C
					LEFT JOIN ESTADOS_CITA ECI ON ECI.ID_ESTADO_CITA = C.ESC_ESTADO_CITA
				) CITAS
				JOIN DWCitas ON DWCitas.IdCita = CITAS.ID_CITA_NUM 
				JOIN Person P ON P.EntityID = DWCitas.PatientID
				LEFT JOIN Entity EC On DWCitas.IDClient = EC.EntityID
				LEFT JOIN Entity EP ON EP.EntityID = DWCitas.IDPlan
				LEFT JOIN ESTADOS_CITA ECI ON ECI.ID_ESTADO_CITA = CITAS.ESC_ESTADO_CITA
				LEFT JOIN AGENDA_EFECTORES AE ON AE.ID_AGENDA_NUM = CITAS.ID_AGENDA_NUM
				{String.Join(" ", Joins)}
				{GetClausulaWhere(criterio)}
				{String.Join(" ", clausulaFrom)}
				AND CITAS.CodigoEstado = @codEstado
				AND P.Names IS NOT NULL AND P.SurNames IS NOT NULL
				ORDER BY CAST(CITAS.FECHA_F + ' ' + CITAS.HORA_H AS DATETIME) DESC";

            // DynamicParameters built from criterio turns its public properties into parameters,
            // so the WHERE parameters bind by name; idAgrupador and codEstado are added alongside.
            var parametros = new DynamicParameters(criterio);
            parametros.Add("idAgrupador", idAgrupador);
            parametros.Add("codEstado", codEstado);
            return await _connection.QueryAsync<DetalleReporteDTO>(sql, parametros, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Obtiene las agendas con citas agrupadas por estado/motivo.
        /// </summary>
        /// <param name="criterio">Criterio de búsqueda de las citas.</param>
        /// <param name="agruparCitas">Agrupación a aplicar a las citas, además del estado.</param>
        public async Task<IEnumerable<dynamic>> GetGroupedCountByEstado(CriterioBuscaCitasDTO criterio, AgruparCitas agruparCitas)
        {
            if(criterio == null)
            {
                throw new ArgumentNullException(nameof(criterio));
            }
            // Generamos las columnas a Seleccionar
            var columnsSelects = new List<string>(){"cantidades.*"};
            var groupByColumns = new List<string>();
            var clausulaJoins = new List<string>();
            var clausulaCitas = new List<string>();
            var clausulaWheres = new List<string>();
            var orderBy = new List<string>();
            switch (agruparCitas)
            {
                case AgruparCitas.Agendable:
                    columnsSelects.Add("CONCAT(pag.SurNames, ' ', pag.Names) AS Descripcion");
                    groupByColumns.Add("AE.EFE_EFECTOR_NUM 'idDescripcion'");
                    clausulaJoins.Add("LEFT JOIN EntityRole erag On cantidades.idDescripcion = erag.EntRoleID");
                    clausulaJoins.Add("LEFT JOIN Person pag On erag.EntityID = pag.EntityID");
                    orderBy.Add("CONCAT(pag.SurNames, ' ', pag.Names)");
                    break;

                case AgruparCitas.Sede:
                    columnsSelects.Add("CAST(erag.ConsolidatedXML AS XML).value('(/SEDES/DENOMINACION)[1]', 'varchar(256)') AS Descripcion");
                    groupByColumns.Add("AE.ID_SEDE_NUM 'idDescripcion'");
                    clausulaCitas.Add("JOIN ENTITYROLE SEDE ON SEDE.EntRoleID = AE.ID_SEDE_NUM");
                    clausulaJoins.Add("JOIN EntityRole erag On cantidades.idDescripcion = erag.EntRoleID");
                    orderBy.Add("CAST(erag.ConsolidatedXML AS XML).value('(/SEDES/DENOMINACION)[1]', 'varchar(256)')");
                    break;

                case AgruparCitas.Especialidad:
                    columnsSelects.Add("CAST(erag.ConsolidatedXML AS XML).value('(/ESPECIALIDAD/NAME)[1]', 'varchar(256)') AS Descripcion");
                    groupByColumns.Add("DWCitas.Especialidad 'idDescripcion'");
                    clausulaJoins.Add("JOIN EntityRole erag On cantidades.idDescripcion = erag.EntRoleID ");
                    orderBy.Add("CAST(erag.ConsolidatedXML AS XML).value('(/ESPECIALIDAD/NAME)[1]', 'varchar(256)')");
                    break;

                case AgruparCitas.Cobertura:
                    columnsSelects.Add("CAST(e.ConsolidatedXML AS XML).value('(/CLIENTES/DENOMINACION)[1]', 'varchar(256)') AS Descripcion");
                    groupByColumns.Add("DWCitas.IDClient 'idDescripcion'");
                    clausulaJoins.Add("JOIN Entity e On cantidades.idDescripcion = e.EntityID");
                    orderBy.Add("CAST(e.ConsolidatedXML AS XML).value('(/CLIENTES/DENOMINACION)[1]', 'varchar(256)')");
                    break;

                // Grouping by user needs no outer join: both Descripcion and idDescripcion are the
                // user column itself and reach the outer select through cantidades.*.
                case AgruparCitas.Usuario:
                    groupByColumns.Add("Citas.USU_Usuario Descripcion");
                    groupByColumns.Add("Citas.USU_Usuario idDescripcion");
                    clausulaWheres.Add("AND Citas.USU_Usuario is not null");
                    orderBy.Add("Descripcion");
                    break;
                // Groups on the group's whole XML and reads DESCRIPCION from it outside, because
                // an xml value() call cannot appear in this GROUP BY while the text column can.
                case AgruparCitas.GrupoCobertura:
                    columnsSelects.Add("CAST(cantidades.ConsolidatedXML AS XML).value('(/GRUPOS/DESCRIPCION)[1]', 'varchar(256)') AS Descripcion");
                    columnsSelects.Add("CAST(cantidades.ConsolidatedXML AS XML).value('(/GRUPOS/DESCRIPCION)[1]', 'varchar(256)') AS idDescripcion");
                    groupByColumns.Add("EG.ConsolidatedXML");
                    clausulaWheres.Add("AND ER.RolID = 300");
                    clausulaWheres.Add("AND ER.RolRelatedID = 30");
                    orderBy.Add("CAST(cantidades.ConsolidatedXML AS XML).value('(/GRUPOS/DESCRIPCION)[1]', 'varchar(256)')");
                    break;
            }

            // Inner joins here, unlike GetGroupedDetail, so only citas whose coverage has an
            // EntityRelation row remain; the role filters come from clausulaWheres or
            // GetClausulaWhere.
            if (criterio.GrupoCobertura != null || agruparCitas.HasFlag(AgruparCitas.GrupoCobertura))
            {
                clausulaCitas.Add("JOIN EntityRelation ER ON ER.EntityRelatedID = DWCitas.IDClient");
                clausulaCitas.Add("JOIN Entity EG ON EG.EntityID = ER.EntityID");
            }

            var sql = $@"
			SELECT 
			{String.Join(",", columnsSelects)}
			FROM
			(
				SELECT 
					CITAS.CodEstado 'CodigoEstado', 
					CITAS.DescEstado 'DescripcionEstado', 
					COUNT(*) As Cantidad,
					{String.Join(",", groupByColumns)}
				FROM (
					SELECT *,
					CASE 
						WHEN CITAS.ESC_ESTADO_CITA IS NULL THEN 'null'
						ELSE 
						CASE 
							WHEN CITAS.ESC_ESTADO_CITA = 'C' AND CITAS.FECHA_F < GETDATE() THEN 'AU'
							ELSE CITAS.ESC_ESTADO_CITA
						END 
					END AS CodEstado,
					CASE
						WHEN CITAS.ESC_ESTADO_CITA = 'C' AND CITAS.FECHA_F < GETDATE() THEN 'Ausente'
						ELSE EC.DESCRIPCION
					END AS DescEstado
					FROM Citas
					LEFT JOIN ESTADOS_CITA EC ON EC.ID_ESTADO_CITA = CITAS.ESC_ESTADO_CITA
				) Citas
				JOIN DWCitas ON DWCitas.IdCita = CITAS.ID_CITA_NUM
				JOIN Person P ON P.EntityID = DWCitas.PatientID
				JOIN AGENDA_EFECTORES AE ON AE.ID_AGENDA_NUM = CITAS.ID_AGENDA_NUM
				{String.Join(" ", clausulaCitas)}
				{GetClausulaWhere(criterio)}
				{String.Join(" ", clausulaWheres)}
				AND P.Names IS NOT NULL AND P.SurNames IS NOT NULL";

            // Eliminamos el alias de la tabla a groupear
            groupByColumns = groupByColumns.ConvertAll(campo => campo.Split(' ')[0]);
            // After the split, "AE.ID_SEDE_NUM 'idDescripcion'" becomes "AE.ID_SEDE_NUM", since a
            // GROUP BY item cannot carry an alias.
            sql +=
            $@"
				GROUP BY Citas.CodEstado, Citas.DescEstado, {String.Join(",", groupByColumns)}
				) cantidades
			{String.Join("\n", clausulaJoins)}
			ORDER BY {String.Join(",", orderBy)}, cantidades.CodigoEstado
			";

            return await _connection.QueryAsync(sql, criterio, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Flags can be combined. COUNT(*) sits first in groupByColumns and Skip(1) drops it from
        /// the GROUP BY, so Agendable|Sede groups by EFE_EFECTOR_NUM and ID_SEDE_NUM. With no flag
        /// set, there is no GROUP BY and one total row is returned. The outer joins add the names
        /// using the bare column names the derived table exposes.
        /// </summary>
        public async Task<IEnumerable<CitasAgrupadasDTO>> GetGroupedCount(CriterioBuscaCitasDTO criterio, AgruparCitas agruparCitas)
        {
            if (criterio == null)
            {
                throw new ArgumentNullException(nameof(criterio));
            }
            var columnsSelects = new List<string>() { "cantidades.*" };
            var groupByColumns = new List<string>() { "COUNT(*) Cantidad" };
            var clausulaJoins = new List<string>();
            
            if (agruparCitas.HasFlag(AgruparCitas.Agendable))
            {
                columnsSelects.Add("erag.EntRoleID				IdAgendable");
                columnsSelects.Add("pag.SurNames				SurNamesAgendable");
                columnsSelects.Add("pag.Names					NamesAgendable");
                groupByColumns.Add("ae.[EFE_EFECTOR_NUM]");
                clausulaJoins.Add("LEFT JOIN EntityRole erag On cantidades.EFE_EFECTOR_NUM = erag.EntRoleID");
                clausulaJoins.Add("LEFT JOIN Person pag  On erag.EntityID = pag.EntityID");
            }
            if (agruparCitas.HasFlag(AgruparCitas.Sede))
            {
                columnsSelects.Add("sede.EntRoleID				IdSede");
                columnsSelects.Add("dbo.valores('DENOMINACION', sede.ConsolidatedXML)      DescripSede");
                groupByColumns.Add("ae.[ID_SEDE_NUM]");
                clausulaJoins.Add("LEFT JOIN EntityRole sede on sede.EntRoleID = cantidades.ID_SEDE_NUM");


            }
            // Unlike Get, this description reads only DESCRIPCION, with no fallback to NAME.
            if (agruparCitas.HasFlag(AgruparCitas.Especialidad))
            {
                columnsSelects.Add("esp.EntRoleID IdEspecialidadCita");
                columnsSelects.Add("dbo.valores('DESCRIPCION', esp.ConsolidatedXML)      DescripEspecialidadCita");
                groupByColumns.Add("DWCitas.[Especialidad]");
                clausulaJoins.Add("LEFT JOIN EntityRole esp on esp.EntRoleID = cantidades.Especialidad");
            }
            var sql = $@"
select 
{string.Join(",", columnsSelects)}

from
(
	SELECT
	{string.Join(",", groupByColumns)}

	FROM[Citas]
	INNER JOIN[AGENDA_EFECTORES] ae ON CITAS.ID_AGENDA_NUM = ae.ID_AGENDA_NUM
	LEFT JOIN[DWCitas]      On Citas.id_cita_num = DWCitas.idcita

	{GetClausulaWhere(criterio)}

	{(groupByColumns.Count > 1 ? "group by " + String.Join(",", groupByColumns.Skip(1)) : "")}

) cantidades

{String.Join(" ", clausulaJoins)}
";
            return await _connection.QueryAsync<CitasAgrupadasDTO>(sql, criterio, _transaction).ConfigureAwait(false);
        }
        #endregion

        #region Métodos privados
        private static string GetClausulaWhere(CriterioBuscaCitasDTO criterio)
        {
            var whereStatements = new List<string>();
            // Throws only when neither Esquemas nor RecesosYFeriados is set, before any condition
            // is built.
            if(criterio.FueraRango.HasFlag(FueraRango.SoloFueraRango))
            {
                if(!criterio.TraerDatos.HasFlag(TraerDatos.Esquemas) && !criterio.TraerDatos.HasFlag(TraerDatos.RecesosYFeriados))
                {
                    throw new ArgumentException(ErroresInternos.FiltroCitasRequiereEsquemasYFeriados);
                }
            }
            // Both bounds are inclusive on FECHA_F plus HORA_H, so with desde at 09:00 a cita at
            // exactly 09:00 that day is kept.
            if (criterio.desde != null)
            {
                whereStatements.Add(
					 "cast(FECHA_F as datetime) + cast(HORA_H as datetime) >= @desde "
                );
            }
            if(criterio.hasta != null)
            {
                whereStatements.Add("cast(FECHA_F as datetime) + cast(HORA_H as datetime) <= @hasta ");
            }
            // Exact match on date plus time, with no tolerance.
            if(criterio.fechaHora != null)
            {
                whereStatements.Add($"FECHA_F + HORA_H = @fechaHora");
            }
			if (criterio.idAgenda != null)
			{
				whereStatements.Add("CITAS.[ID_AGENDA_NUM] = " + criterio.idAgenda.ToString());
			}
			if (criterio.idAgendable != null)
            {
                whereStatements.Add("ae.EFE_EFECTOR_NUM = " + criterio.idAgendable.ToString());
            }
            if(criterio.idEspecialidad != null)
            {
                // Matches an agenda holding the specialty in any of its three slots.
                whereStatements.Add("(ae.ESP_ESPECIALIDAD = " + criterio.idEspecialidad.ToString() + " or ae.ESP_ESPECIALIDAD2 = " + criterio.idEspecialidad.ToString() + " or ae.ESP_ESPECIALIDAD3 = " + criterio.idEspecialidad.ToString() + ")");
            }
            if(criterio.idSede != null)
            {
                whereStatements.Add("ae.ID_SEDE_NUM = " + criterio.idSede.ToString());
            }
            // A list containing "*" disables the filter. Otherwise the agenda's sede must be
            // linked to one of the given entities through EntityRelation with the fixed role IDs.
            if (criterio.Empresas != null && !criterio.Empresas.Contains("*"))
            {
                whereStatements.Add(@"
-- chequeamos exista en las sedes de esa empresa
 ae.ID_SEDE_NUM In (
    Select EntityRole.EntRoleID from EntityRelation 
     Inner Join EntityRole on EntityRelation.EntityRelatedID = EntityRole.EntityID and EntityRelation.RolRelatedID = 994 and EntityRelation.RolID = 995
     Where EntityRelation.EntityID in @Empresas
)
");
            }
			if (criterio.idCita.HasValue)
            {
                whereStatements.Add($"ID_CITA_NUM = {criterio.idCita}");
            }

			if (criterio.excluirCita.HasValue)
			{
				whereStatements.Add($"ID_CITA_NUM <> {criterio.excluirCita}");
			}

			if (criterio.idPaciente.HasValue)
            {
                whereStatements.Add($"pac_paciente_num = " + criterio.idPaciente.ToString());
            }
            if (criterio.pacientes != null && criterio.pacientes.Any())
            {
                whereStatements.Add($"pac_paciente_num IN (" + String.Join<int>(",", criterio.pacientes) +")");
            }
            if (criterio.hora != null)
			{
				whereStatements.Add("HORA_H = @hora");
			}
            if(criterio.idCitaExterna.HasValue)
            {
                whereStatements.Add($"dwcitas.idCitaExterna = {criterio.idCitaExterna}");
            }
            if(criterio.Cobertura != null)
            {
                whereStatements.Add("dwcitas.IDClient = @Cobertura");
            }
            // ER and EG are joined only by GetGroupedDetail and GetGroupedCountByEstado.
            if (criterio.GrupoCobertura != null)
            {
                whereStatements.Add("ER.RolID = 300");
                whereStatements.Add("ER.RolRelatedID = 30");
                whereStatements.Add("CAST(EG.ConsolidatedXML AS XML).value('(/GRUPOS/DESCRIPCION)[1]', 'varchar(256)') = @GrupoCobertura");
            }
            if(criterio.Plan != null)
            {
                whereStatements.Add("dwcitas.IDPlan = @Plan");
            }
            if (criterio.estados != null)
            {
                // IN never matches NULL, so a null in the list is matched by an explicit IS NULL
                // test. Dapper cannot expand a list that starts with null, so the nulls go last;
                // they stay in the list for later queries with the same criterio.
                if(criterio.estados.Contains(null))
                {
                    criterio.estados = criterio.estados.OrderBy(x => x == null).ToList();
                    whereStatements.Add(criterio.estados.First() != null ? "(ESC_ESTADO_CITA IN @estados OR ESC_ESTADO_CITA IS NULL) " : "ESC_ESTADO_CITA IS NULL ");
                }
                else
                {
                    whereStatements.Add($"ESC_ESTADO_CITA IN @estados ");
                }
            }
            // The IS NULL branch keeps citas with no state, which NOT IN would drop because
            // comparing NULL is never true.
            if(criterio.excluirEstadosCita != null)
            {
                whereStatements.Add("(citas.esc_estado_cita not in @excluirEstadosCita OR citas.esc_estado_cita IS NULL)");
            }
			if (criterio.origen != null)
            {
                whereStatements.Add($"citas.origen = @origen");
            }
            // Nullable booleans map true to 'S' and false to 'N', and null skips the filter; the
            // two conditions below work the same way.
            if (criterio.sobreturno != null)
            {
                whereStatements.Add($"CITAS.SOBRETURNO_SN = '{(criterio.sobreturno.Value ? "S" : "N")}' ");
            }
            if (criterio.demandaEspontanea != null)
            {
                whereStatements.Add($"CITAS.ESPONTANEA_SN = '{(criterio.demandaEspontanea.Value ? "S" : "N")}' ");
            }
            if (criterio.primeraVez != null)
            {
                whereStatements.Add($"CITAS.PRIMERA_VEZ = '{(criterio.primeraVez.Value ? "S" : "N" )}' ");
            }
            // A cita is out of range when no schema matched it, or a receso matched a specialty
            // slot the agenda has filled, or its date is a holiday.
            if(criterio.FueraRango.HasFlag(FueraRango.SoloFueraRango))
            {
                string clausulaFeriadosYRecesos =
                    @"
(
	ee.ID_ESE_NUM is null or
	(
		(ae.ESP_ESPECIALIDAD is not null AND Recesos.ID_Receso_NUM is not null)
		or (ae.ESP_ESPECIALIDAD2 is not null AND Recesos2.ID_Receso_NUM is not null)
		or (ae.ESP_ESPECIALIDAD3 is not null AND Recesos3.ID_Receso_NUM is not null)
	)
	or f.ID_Feriado is not null
)
";
                whereStatements.Add(clausulaFeriadosYRecesos);
            }
            if (criterio.CitaFormaAtencion != null)
            {
                string clausulaCitaFormaAtencion = @"
Citas.[FormaAtencion] = @CitaFormaAtencion					
";
                whereStatements.Add(clausulaCitaFormaAtencion);
            }
            // ee exists only when the Esquemas flag added the schema APPLY.
            if (criterio.EsquemaFormaAtencion != null)
            {
                string clausulaCitaFormaAtencion = @"
ee.[FormaAtencion] = @EsquemaFormaAtencion
";
                whereStatements.Add(clausulaCitaFormaAtencion);
            }
            // An empty idPrestacion counts as no filter, the same as null.
            if (!string.IsNullOrEmpty(criterio.idPrestacion)) { 
                whereStatements.Add("DWCitas.ServiceID = @idPrestacion");
            }
            // Conditions are joined with AND; with none a WHERE that keeps every row is returned, so
            // callers' appended AND clauses always have a WHERE to follow.
            return whereStatements.Count > 0? " WHERE " + String.Join(" AND ", whereStatements) : " WHERE 1 = 1";
        }
        #endregion

        #region FPC
        /// <summary>
        /// Inserts the row and sets cita.ID from SCOPE_IDENTITY, returning the same instance.
        /// Booleans become 'S' or 'N' through the CASE expressions. Agenda must be set, and a null
        /// or empty Pacientes list stores a null patient.
        /// </summary>
        public Cita Insert(Cita cita)
        {
            if(cita == null)
            {
                throw new ArgumentNullException(nameof(cita));
            }
            const string sql = @"
INSERT INTO [dbo].[CITAS]
	([ID_AGENDA_NUM]
	,[PAC_PACIENTE_NUM]
	,[FECHA_F]
	,[HORA_H]
	,[CIT_INTERCONSULTA_NUM]
	,[PRIMERA_VEZ]
	,[ESC_ESTADO_CITA]
	,[FechaHora_Estado_DT]
	,[ESPONTANEA_SN]
	,[FECHA_REAL_F]
	,[HORA_REAL_H]
	,[ORIGEN]
	,[PROCEDE]
	,[OBSERVACION_CORTA]
	,[SOBRETURNO_SN]
	,[USU_Usuario]
	,[SLOTS]
	,[FormaAtencion])
--OUTPUT inserted.ID_CITA_NUM
VALUES
	(@AgendaID
	,@PacienteID
	,@Fecha
	,@Hora
	,@Interconsulta
	,CASE WHEN @PrimeraVez = 1 THEN 'S' ELSE 'N' END
	,@Estado
	,@FechaHora_Estado
	,CASE WHEN @Espontanea = 1 THEN 'S' ELSE 'N' END
	,@Fecha_Real
	,@Hora_Real
	,@Origen
	,@Procede
	,@Observacion
	,CASE WHEN @Sobreturno = 1 THEN 'S' ELSE 'N' END
	,@Usuario
	,@CantSlots
	,@FormaAtencion)

SELECT SCOPE_IDENTITY()
";
			// Slot counts of zero or less are stored as NULL; 3 stays 3.
			int? slots = cita.CantSlots <= 0 ? null : cita.CantSlots;

			// TimeSpan values are stored as the code's fixed base date plus the time, so 14:30
			// becomes that day at 14:30. Origen is cut to 15 characters, and a 20-character value
			// keeps its first 15.
			var values = new
			{
				AgendaID = cita.Agenda.ID,
				PacienteID = cita.Pacientes?.FirstOrDefault()?.EntRoleID,
				Fecha = cita.Fecha,
				Hora = new DateTime(1900, 01, 01).Add(cita.Hora),
				Interconsulta = cita.Interconsulta, //int?
				PrimeraVez = cita.PrimeraVez,
				Estado = cita.Estado,
				FechaHora_Estado = cita.FechaHora_Estado, //DateTime? 
				Espontanea = cita.Espontanea,
				Fecha_Real = cita.Fecha_Real, //DateTime?
				Hora_Real = cita.Hora_Real == null ? (DateTime?)null : new DateTime(1900, 01, 01).Add(cita.Hora_Real.Value),
				Origen = cita.Origen?.Substring(0, cita.Origen.Length < 15 ? cita.Origen.Length : 15),
				Procede = cita.Procede,
				Observacion = cita.Observacion,
				Sobreturno = cita.Sobreturno,
				Usuario = cita.Usuario,
				CantSlots = slots,
				FormaAtencion = cita.FormaAtencionId
			};
			// SCOPE_IDENTITY returns the identity made by the INSERT in the same batch, and
			// ExecuteScalar<int> converts it.
			cita.ID = _connection.ExecuteScalar<int>(sql, values, _transaction);

			return cita;
		}

        /// <summary>
        /// Rewrites every mapped column of the row with ID_CITA_NUM from the cita, after cutting
        /// Origen on the passed object itself to 15 characters. It throws BusinessException when no
        /// row has that ID.
        /// </summary>
        public void Update(Cita cita)
        {
            cita.Origen = cita.Origen?.Substring(0, cita.Origen.Length < 15 ? cita.Origen.Length : 15);

            const string sql = @"
UPDATE [dbo].[CITAS]
	SET [ID_AGENDA_NUM] = @ID_AGENDA_NUM
	,[PAC_PACIENTE_NUM] = @PAC_PACIENTE_NUM
	--,[PAT_PACIENTE_NUM] = @PAT_PACIENTE_NUM
	,[FECHA_F] = @FECHA_F
	,[HORA_H] = @HORA_H
	--,[ORDEN_N] = @ORDEN_N
	,[CIT_INTERCONSULTA_NUM] = @CIT_INTERCONSULTA_NUM
	,[PRIMERA_VEZ] = @PRIMERA_VEZ
	,[ESC_ESTADO_CITA] = @ESC_ESTADO_CITA
	,[FechaHora_Estado_DT] = @FechaHora_Estado_DT
	,[ESPONTANEA_SN] = @ESPONTANEA_SN
	,[FECHA_REAL_F] = @FECHA_REAL_F
	,[HORA_REAL_H] = @HORA_REAL_H
	,[ORIGEN] = @ORIGEN
	--,[PACTADO_N] = @PACTADO_N
	--,[PAGADO_N] = @PAGADO_N
	--,[LUGAR] = @LUGAR
	,[PROCEDE] = @PROCEDE
	--,[CONSULTA_N] = @CONSULTA_N
	--,[INTERCONS_N] = @INTERCONS_N
	,[OBSERVACION_CORTA] = @OBSERVACION_CORTA
	,[SOBRETURNO_SN] = @SOBRETURNO_SN
	,[USU_Usuario] = @USU_Usuario
	--,[HORA_TO_H] = @HORA_TO_H
	,[SLOTS] = @SLOTS
	,[FormaAtencion] = @FormaAtencion
 WHERE [ID_CITA_NUM] = @ID_CITA_NUM
";
            var dto = CitaDTO.NewFromCita(cita);
            if (_connection.Execute(sql, dto, _transaction) == 0)
			{
				throw new BusinessException("Error al actualizar la cita");
			}
        }

		/// <summary>
		/// Steps run in order. The main row is updated first, and a zero-row result throws
		/// NullReferenceException before anything else is written. Then the linked rows get the
		/// same state on cancel or transfer, a history row is added when the state is set, and
		/// DWCitas is updated from the first prestacion. A null FechaHora_Estado is set to now on
		/// the passed cita before it is mapped, so the stored value and the object match.
		/// </summary>
		public void UpdateEstado(Cita cita, string motivo, string usuario)
        {
            if (cita == null)
            {
                throw new ArgumentNullException(nameof(cita));
            }
			if(cita.FechaHora_Estado == null)
			{
				cita.FechaHora_Estado = DateTime.Now;
			}
			const string sql = @"
UPDATE [dbo].[CITAS] SET 
	[PAC_PACIENTE_NUM] = @PAC_PACIENTE_NUM
	,[ESC_ESTADO_CITA] = @ESC_ESTADO_CITA
	,[FechaHora_Estado_DT] = @FechaHora_Estado_DT
	,[OBSERVACION_CORTA] = @OBSERVACION_CORTA
	,[FormaAtencion] = @FormaAtencion
	WHERE [ID_CITA_NUM] = @ID_CITA_NUM
";
			var dto = CitaDTO.NewFromCita(cita);
			if (0 == _connection.Execute(sql, dto, _transaction))
			{
				throw new System.NullReferenceException();
			}

            // Only cancel and transfer reach the rows whose CIT_INTERCONSULTA_NUM is this cita's
            // ID, and only when the cita uses more than one slot.
            if (cita.CantSlots > 1)
            {
                if (cita.Estado == CitaEstados.Cancelado || cita.Estado == CitaEstados.Transferido) 
                {
                    const string sql2 = @"
UPDATE [dbo].[CITAS] SET 
	[ESC_ESTADO_CITA] = @ESC_ESTADO_CITA
	WHERE [CIT_INTERCONSULTA_NUM] = @ID_CITA_NUM
";
				_connection.Execute(sql2, dto, _transaction);
                }
            }

            // The history row takes the cita date as VIGENCIA_DESDE_F and the server's GETDATE()
            // for both the end and the change time.
            if (cita.Estado != null)
            {
                string sql3 = @"
insert into HIST_ESTADOS_CITA
	(CIT_CITA_NUM, VIGENCIA_DESDE_F, VIGENCIA_HASTA_F, FECHAHORA_DT, MOT_MOTIVO, ID_ESTADO_CITA_NUEVO, ID_Usuario, OBSERVACIONES)
	values (@idCita, @desde, GETDATE(), GETDATE(), @motivo, @nuevoEstado, @user, @observacion)";
				var par = new {
					idCita = cita.ID,
					desde = cita.Fecha,
					motivo,
					nuevoEstado = cita.Estado,
					user = usuario,
					observacion = cita.Observacion
				};
                _connection.Execute(sql3, par, _transaction);
            }

			string sql4 = @"
UPDATE [dbo].[DWCitas]
   SET [IDClient] = @IDClient
      ,[IDPlan] = @IDPlan
      ,[ServiceID] = @ServiceID
      ,[Especialidad] = @Especialidad
	  ,[NroAfiliado] = @NroAfiliado
 WHERE idCita IN (select ID_CITA_NUM FROM Citas WHERE ID_CITA_NUM = @idCita OR CIT_INTERCONSULTA_NUM = @idCita)
";
            // Updates the DWCitas rows of the cita and of every row linked through
            // CIT_INTERCONSULTA_NUM; nothing is written without a first prestacion.
            if (cita.Prestaciones?.FirstOrDefault() is var prestacion && prestacion != null)
            {
                _connection.Execute(sql4, new
                {
                    idTransaccion = prestacion?.ID,
                    idCita = cita.ID,
                    IDClient = prestacion?.Cobertura?.EntityID,
                    IDPlan = prestacion?.Plan?.EntityID,
                    ServiceID = prestacion?.Prestacion?.EntityID,
                    Especialidad = cita.Especialidad?.EntRoleID,
                    NroAfiliado = prestacion?.NroAfiliado,
                }, _transaction);
            }
        }

		/// <summary>
		/// The batch form of UpdateEstado, sharing one timestamp. A null or empty list throws
		/// ArgumentNullException. The state and observation written in the main UPDATE are those of
		/// the first cita, so every listed ID gets them. NullReferenceException is thrown only when
		/// no ID matched. Each ID becomes its own parameter, so the SQL Server limit of 2100
		/// parameters per command caps the list size.
		/// </summary>
		public void UpdateEstadoMasivo(List<Cita> citas, string motivo, string usuario)
		{
			if (citas == null || !citas.Any())
			{
				throw new ArgumentNullException(nameof(citas));
			}
			DateTime momento = DateTime.Now;

			const string sqlCitas = @"
UPDATE [dbo].[CITAS] SET 
	 [ESC_ESTADO_CITA] = @Estado,
	 [FechaHora_Estado_DT] = @FechaHora_Estado,
	 [OBSERVACION_CORTA] = @Observacion
	WHERE [ID_CITA_NUM] IN @Listado_IDs
";
			if (0 == _connection.Execute(sqlCitas, new
			{
				Estado = citas.First().Estado,
				FechaHora_Estado = momento,
				Observacion = citas.First().Observacion,
				Listado_IDs = citas.Select(c => c.ID).ToArray()
			}, _transaction))
			{
				throw new System.NullReferenceException();
			}

			// Linked rows are updated only for multi-slot citas being cancelled or transferred,
			// again with the first such cita's state.
			List<Cita> citasInterconsulta = citas.Where(c => 
				c.CantSlots > 1 &&
				(c.Estado == CitaEstados.Cancelado || c.Estado == CitaEstados.Transferido)
			).ToList();

            if (citasInterconsulta.Any()) {
				const string sqlCitasInterconsulta = @"
UPDATE [dbo].[CITAS] SET 
	[ESC_ESTADO_CITA] = @Estado
	WHERE [CIT_INTERCONSULTA_NUM] IN @Listado_IDs
";
				_connection.Execute(sqlCitasInterconsulta, new
                {
					Estado = citasInterconsulta.First().Estado,
					Listado_IDs = citasInterconsulta.Select(c => c.ID).ToArray()
				}, _transaction);
            }

			// History is written only when every cita has a state, as one INSERT with a VALUES row
			// per cita. Two citas give "(@idCita0, ...)," and "(@idCita1, ...)". Each row has its
			// own ID and observation but shares the timestamp, motive, user and the first cita's
			// state. SQL Server accepts at most 1000 rows in one VALUES list.
			if (citas.All(c => c.Estado != null))
			{
				var sqlHistorialCitas = new StringBuilder();
				sqlHistorialCitas.AppendLine(@"INSERT INTO HIST_ESTADOS_CITA (
    CIT_CITA_NUM, VIGENCIA_DESDE_F, VIGENCIA_HASTA_F, FECHAHORA_DT,
    MOT_MOTIVO, ID_ESTADO_CITA_NUEVO, ID_Usuario, OBSERVACIONES
)
VALUES");
				var parametros = new DynamicParameters();
				for (int i = 0; i < citas.Count; i++)
				{
					var cita = citas[i];
					var sqlValues = $"(@idCita{i}, @Desde, @Hasta, @FechaHora_Estado, @Motivo, @Estado, @User, @Observacion{i})";
					sqlHistorialCitas.AppendLine((i < (citas.Count - 1)) ? sqlValues + "," : sqlValues);
					parametros.Add($"idCita{i}", cita.ID);
			        parametros.Add($"Observacion{i}", cita.Observacion);
				}
                parametros.Add("Desde", momento);
                parametros.Add("Hasta", momento);
                parametros.Add("FechaHora_Estado", momento);
		        parametros.Add("Motivo", motivo);
				parametros.Add("Estado", citas.First().Estado);
		        parametros.Add("User", usuario);
				_connection.Execute(sqlHistorialCitas.ToString(), parametros, _transaction);
			}

			const string sql = @"
UPDATE [dbo].[DWCitas]
   SET [IDClient] = @IDClient,
       [IDPlan] = @IDPlan,
       [ServiceID] = @ServiceID,
       [Especialidad] = @Especialidad,
       [NroAfiliado] = @NroAfiliado
WHERE idCita IN (
    SELECT ID_CITA_NUM FROM Citas 
    WHERE ID_CITA_NUM = @idCita OR CIT_INTERCONSULTA_NUM = @idCita
)";

			// One DWCitas UPDATE per cita that has prestaciones, writing its first prestacion and
			// covering its linked rows as in UpdateEstado.
			var citasDwCitas = citas.Where(c => c.Prestaciones != null && c.Prestaciones.Any()).ToList();
			if(citasDwCitas.Any())
			{

				foreach (var cita in citasDwCitas)
				{
					if (cita.Prestaciones?.FirstOrDefault() is var prestacion && prestacion != null)
					{
						_connection.Execute(sql, new
						{
							idCita = cita.ID,
							IDClient = prestacion?.Cobertura?.EntityID,
							IDPlan = prestacion?.Plan?.EntityID,
							ServiceID = prestacion?.Prestacion?.EntityID,
							Especialidad = cita.Especialidad?.EntRoleID,
							NroAfiliado = prestacion?.NroAfiliado,
						}, _transaction);
					}
				}
			}			
		}

		

		/// <summary>
		/// Writes only the affiliate number, into the DWCitas row whose idTransaccion is the first
		/// prestacion's ID; no prestacion means no write.
		/// </summary>
		public void UpdateNroAfiliado(Cita cita)
        {
            if (cita == null)
            {
                throw new ArgumentNullException(nameof(cita));
            }
            const string sql = @"
UPDATE [dbo].[DWCitas]
   SET [NroAfiliado] = @NroAfiliado
 WHERE idTransaccion = @idTransaccion
";
            if (cita.Prestaciones?.FirstOrDefault() is var prestacion && prestacion != null)
            {
                _connection.Execute(sql, new
                {
                    idTransaccion = prestacion.ID,
                    NroAfiliado = prestacion.NroAfiliado,
                }, _transaction);
            }
        }

        /// <summary>
        /// Sets the state only on rows whose CIT_INTERCONSULTA_NUM is the given ID; that cita's own
        /// row and the history table are not touched.
        /// </summary>
        public void UpdateEstadoByInterconsulta(int idCitaInterconsulta, string estado)
		{
			const string sql = @"
UPDATE [dbo].[CITAS]
	SET [ESC_ESTADO_CITA] = @estado
	WHERE [CIT_INTERCONSULTA_NUM] = @idCitaInterconsulta
";
			_connection.Execute(sql, new
			{
				estado,
				idCitaInterconsulta
			}, _transaction);
		}

		/// <summary>
		/// Deletes the cita and every row linked to it through CIT_INTERCONSULTA_NUM. The int ID is
		/// written into the SQL text, and only CITAS rows are removed here.
		/// </summary>
		public void Delete(int idCita)
		{
			string sql = $@"DELETE FROM [dbo].[CITAS] 
WHERE [ID_CITA_NUM] = {idCita} OR [CIT_INTERCONSULTA_NUM] = {idCita}";
			_connection.Execute(sql, null, _transaction);
		}

		/// <summary>
		/// Returns the sede of a patient's cita whose date plus time is within 60 minutes either
		/// side of the server's now, or null when there is none. With now at 10:00 the window is
		/// 09:00 to 11:00, and citas at 09:30 and 10:45 yield the 10:45 sede, since the later
		/// HORA_H sorts first. SMALLDATETIME rounds the current time to the minute.
		/// </summary>
		public int? GetSedeDelTurnoActual(int PacERID)
		{
			var sql = @"
DECLARE @fecha AS SMALLDATETIME = getdate()

SELECT
	TOP (1)
	ae.[ID_SEDE_NUM] IdSede
FROM
	[CITAS]
	INNER JOIN
		[AGENDA_EFECTORES] ae ON
			CITAS.ID_AGENDA_NUM = ae.ID_AGENDA_NUM
WHERE
	citas.pac_paciente_num = @PacERID AND
	citas.FECHA_F + citas.hora_h BETWEEN dateadd(minute, -60, @fecha) AND dateadd(minute, 60, @fecha)
ORDER BY hora_h DESC
";
			return _connection.Query<int?>(sql, new { PacERID }, _transaction).SingleOrDefault();
		}
		#endregion
	}
}
