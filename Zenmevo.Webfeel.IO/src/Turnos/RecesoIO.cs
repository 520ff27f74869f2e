/*
 * Reads and writes break periods (recesos) for professionals in the Recesos table through Dapper,
 * and finds the appointments a break would affect. Every method works on the connection and
 * optional transaction given to the constructor, so a caller can group an insert, an appointment
 * lookup and other work in one transaction. The static switch in RecesoConfig is read each time
 * SQL is built, and it adds or drops the observation column in selects, inserts and updates alike.
 * Queries that return breaks map each row into a Receso plus its Motivo, splitting at the column
 * aliased Id. Insert takes one of two paths: one statement with up to three specialty rows, or one
 * row with no specialty per distinct site where the professional has agendas.
 */
using Zenmevo.Webfeel.IO.DTOs;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Turnos
{
    /// <summary>
    /// Process-wide switch. Its value is read each time a RecesoIO method builds its SQL, so
    /// changing it affects the next calls of every instance, including ones already created.
    /// </summary>
    public static class RecesoConfig
    {
        /// <summary>
        /// Si es <see langword="true"/>, busca y guarda la observación de un receso
        /// </summary>
        public static bool IncluirObservacion { get; set; }
    }

    /// <summary>
    /// Data access for breaks. It uses the connection and transaction held by the IO base class,
    /// and it passes both to AgendaIO when an insert must cover every site.
    /// </summary>
    public class RecesoIO : IO
    {
        /// <summary>
        /// With a null transaction, each statement runs on the connection without an explicit
        /// transaction.
        /// </summary>
        public RecesoIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction) { }

        /// <summary>
        /// The four observation fragments must switch together, or an insert would name a column
        /// with no value, or the reverse. The select fragment sits before the column aliased Id, so
        /// observation maps into Receso and not into Motivo.
        /// </summary>
        private static string SelObs => RecesoConfig.IncluirObservacion
            ? " , r.observacion Observacion"
            : "";
        
        private static string InsColObs => RecesoConfig.IncluirObservacion
             ? " , observacion"
             : "";

        private static string InsValObs => RecesoConfig.IncluirObservacion
             ? " , @observacion"
             : "";

        private static string UpdSetObs => RecesoConfig.IncluirObservacion
            ? ", observacion = @observacion"
            : "";

        /// <summary>
        /// Convenience overload for one value per filter. A non-null value becomes a one-element
        /// list, and a null stays null, so the list overload skips that filter.
        /// </summary>
        public IEnumerable<Receso> Search(int? agendable = null, int? especialidad = null, int? sede = null, DateTime? desde = null, DateTime? hasta = null, IEnumerable<string> Empresas = null, bool useCollate = false)
        {
            var filAgendables = agendable == null ? null : new List<int>();
            if (filAgendables != null)
                filAgendables.Add(agendable.Value);

            var filEspecialidades = especialidad == null ? null : new List<int>();
            if (filEspecialidades != null)
                filEspecialidades.Add(especialidad.Value);

            var filSedes = sede == null ? null : new List<int>();
            if (filSedes != null)
                filSedes.Add(sede.Value);

            return Search(filAgendables, filEspecialidades, filSedes, desde, hasta, Empresas, useCollate);
        }

        /// <summary>
        /// Returns breaks that overlap the date window, newest start first. The filters narrow the
        /// result only when given a non-empty list.
        /// </summary>
        public IEnumerable<Receso> Search(IEnumerable<int> agendables = null, IEnumerable<int> especialidades = null, IEnumerable<int> sedes = null,
            DateTime? desde = null, DateTime? hasta = null, IEnumerable<string> Empresas = null, bool useCollate = false)
        {
            // Overlap test: a break matches if it ends on or after @desde and starts on or before
            // @hasta. A null end or start counts as open. For example, a break from the 10th to
            // the 20th matches a window that starts on the 15th.
            string sqlCmd = $@"
Select r.Id_Receso_Num iDReceso
     , r.efe_efector_num iDProfesional
     , cast(r.esp_especialidad as int) iDEspecialidad
     , r.Sede iDSede
     , r.fecha_desde_f fechaDesde
     , r.fecha_hasta_f fechaHasta
     , cast(r.hora_desde_h as time) horaDesde
     , cast(r.hora_hasta_h as time) horaHasta{SelObs}
     , r.mot_motivo Id
	 --, r.motivo motivo
     , motivos.descripcion Descripcion
  From Recesos r
  Left Join Motivos on r.mot_motivo = Motivos.id_motivo
 Where 1 = 1
   And (r.fecha_hasta_f is null or r.fecha_hasta_f >= @desde)
   And (r.fecha_desde_f is null or r.fecha_desde_f <= @hasta) ";

            // Without bounds, the window runs from six months before today to twelve months after
            // it, so the open-ended SQL test never compares against a null parameter.
            desde = desde ?? DateTime.Today.AddMonths(-6);
            hasta = hasta ?? DateTime.Today.AddMonths(12);

            if (agendables != null && agendables.Any())
                sqlCmd += " And efe_efector_num in @agendables ";

            // Breaks with a null specialty apply to every specialty, so they are kept when
            // filtering by specialty. The site filter below does the same for a null site.
            if (especialidades != null && especialidades.Any())
                sqlCmd += " And (esp_especialidad in @especialidades Or esp_especialidad is null) ";

            if (sedes != null && sedes.Any())
                sqlCmd += " And (Sede in @sedes Or Sede is null) ";

            // A null list or one holding "*" means no company restriction. Otherwise, only breaks
            // with no site, or with a site linked to one of the given entities, remain. An empty
            // list leaves only breaks with no site.
            if (Empresas != null && !Empresas.Contains("*"))
            {
                sqlCmd +=
@$"
-- chequeamos exista en las sedes de esa empresa
And (Sede IS NULL or Sede In (
       Select EntityRole.EntRoleID from EntityRelation 
   Inner Join EntityRole on EntityRelation.EntityRelatedID {(useCollate ? "COLLATE SQL_Latin1_General_CP1_CI_AS" : "")} = EntityRole.EntityID and EntityRelation.RolRelatedID = 994 and EntityRelation.RolID = 995
        Where EntityRelation.EntityID in @Empresas
))
";
            }

            sqlCmd += " Order By fecha_desde_f Desc ";

            // Dapper expands array values into the "in @x" lists. A list parameter that is null or
            // empty is harmless here, because its SQL clause was not appended.
            var args = new
            {
                agendables = agendables?.ToArray(),
                especialidades = especialidades?.ToArray(),
                sedes,
                desde,
                hasta,
                Empresas = Empresas == null ? null : Empresas.ToArray()
            };

            // splitOn "Id" hands columns from mot_motivo onward (Id, Descripcion) to Motivo. The
            // lambda attaches that Motivo to its Receso. With the left join, a break whose motive
            // is missing still has a Motivo, carrying only the Id.
            return DapperIO.Query<Receso, Motivo, Receso>(_connection, sqlCmd, (sqlReceso, sqlMotivo) => { sqlReceso.Motivo = sqlMotivo; return sqlReceso; }, args, _transaction, splitOn: "Id");
        }
        
        public IEnumerable<Receso> Insert(Receso receso, bool aplicaTodas, List<string> empresas = null)
        {
            string sqlCmd = $@"
DECLARE @IDs TABLE ( ID INT )
Insert Into Recesos
(
    efe_efector_num
  , esp_especialidad
  , fecha_desde_f
  , fecha_hasta_f
  , hora_desde_h
  , hora_hasta_h
  , mot_motivo
  , motivo{InsColObs}
  , sede
)
OUTPUT inserted.Id_Receso_Num INTO @IDs
Values
(
    @efe_efector_num
  , @esp_especialidad
  , @fecha_desde_f
  , @fecha_hasta_f
  , @hora_desde_h
  , @hora_hasta_h
  , @mot_motivo
  , @motivo{InsValObs}
  , @sede
)
";

            if (!aplicaTodas)
                return InsertSimple(sqlCmd, receso);

            return InsertMultiple(sqlCmd, receso, empresas);
        }

        /// <summary>
        /// Appends extra VALUES tuples for the second and third specialty when they are set and
        /// non-zero. All tuples share every other value. For example, specialties 5, null and 7
        /// insert two rows, for 5 and 7, in one statement. A tuple is also added for
        /// IDEspecialidad2 even when the first specialty is null.
        /// </summary>
        IEnumerable<Receso> InsertSimple(string sqlCmd, Receso receso)
        {
            sqlCmd += receso.IDEspecialidad2 == null || receso.IDEspecialidad2 == 0 ? string.Empty : @$"
, 
(
	@efe_efector_num
, @esp_especialidad2
, @fecha_desde_f
, @fecha_hasta_f
, @hora_desde_h
, @hora_hasta_h
, @mot_motivo
, @motivo{InsValObs}
, @sede
)";
            sqlCmd += receso.IDEspecialidad3 == null || receso.IDEspecialidad3 == 0 ? string.Empty : @$"
, 
(
  @efe_efector_num
, @esp_especialidad3
, @fecha_desde_f
, @fecha_hasta_f
, @hora_desde_h
, @hora_hasta_h
, @mot_motivo
, @motivo{InsValObs}
, @sede
)";
            sqlCmd += @$"Select 
	r.Id_Receso_Num iDReceso
    , r.efe_efector_num iDProfesional
    , cast(r.esp_especialidad as int) iDEspecialidad
    , r.Sede iDSede
    , r.fecha_desde_f fechaDesde
    , r.fecha_hasta_f fechaHasta
    , cast(r.hora_desde_h as time) horaDesde
    , cast(r.hora_hasta_h as time) horaHasta{SelObs}
    , r.mot_motivo Id
	--, r.motivo motivo
    , motivos.descripcion Descripcion
From Recesos r
Left Join Motivos on r.mot_motivo = Motivos.id_motivo
INNER JOIN @IDs IDs ON IDs.ID = R.ID_Receso_NUM";

            // Break hours are stored as datetimes on the 1900-01-01 base date. HoraDesde 13:30
            // becomes 1900-01-01 13:30, and a null hour becomes midnight. Motivo must not be null,
            // or reading its Id throws.
            var insArgs = new
            {
                efe_efector_num = receso.IDProfesional,
                esp_especialidad = receso.IDEspecialidad,
                esp_especialidad2 = receso.IDEspecialidad2,
                esp_especialidad3 = receso.IDEspecialidad3,
                sede = receso.IDSede,
                fecha_desde_f = receso.FechaDesde,
                fecha_hasta_f = receso.FechaHasta,
                hora_desde_h = new DateTime(1900, 1, 1).Add(receso.HoraDesde ?? new TimeSpan()),
                hora_hasta_h = new DateTime(1900, 1, 1).Add(receso.HoraHasta ?? new TimeSpan()),
                mot_motivo = receso.Motivo.Id,
                motivo = receso.Motivo.Descripcion ?? null,
                observacion = receso.Observacion
            };

            return DapperIO.Query<Receso, Motivo, Receso>(_connection, sqlCmd, (sqlReceso, sqlMotivo) => { sqlReceso.Motivo = sqlMotivo; return sqlReceso; }, insArgs, _transaction, splitOn: "Id");
        }

        /// <summary>
        /// Inserts one copy of the break per distinct site found in the professional's agendas from
        /// today onward. Each copy has a null specialty, so it covers all specialties at that site.
        /// If no agenda is found, nothing is inserted and an empty list is returned.
        /// </summary>
        IEnumerable<Receso> InsertMultiple(string sqlCmd, Receso receso, List<string> empresas = null)
        {
            var agIO = new AgendaIO(_connection, _transaction);
            var agendas = agIO.GetAgendaFiltrado(null, AgendableId: receso.IDProfesional, Desde: DateTime.Today, Hasta: DateTime.MaxValue);
            var recesosInsertados = new List<Receso>();
            var sedesProcesadas = new List<int>();

            // This select omits the extra specialty tuples. Each execution declares its own @IDs,
            // so each call returns only the row inserted for that site.
            sqlCmd += @$"Select 
	r.Id_Receso_Num iDReceso
    , r.efe_efector_num iDProfesional
    , cast(r.esp_especialidad as int) iDEspecialidad
    , r.Sede iDSede
    , r.fecha_desde_f fechaDesde
    , r.fecha_hasta_f fechaHasta
    , cast(r.hora_desde_h as time) horaDesde
    , cast(r.hora_hasta_h as time) horaHasta{SelObs}
    , r.mot_motivo Id
    , motivos.descripcion Descripcion
From Recesos r
Left Join Motivos on r.mot_motivo = Motivos.id_motivo
INNER JOIN @IDs IDs ON IDs.ID = R.ID_Receso_NUM";

            foreach (var ag in agendas)
            {
                // Several agendas can share a site. The list of processed sites makes sure each
                // site gets exactly one row, in agenda order.
                if (sedesProcesadas.Contains(ag.Sede.EntRoleID))
                    continue;

                var insArgs = new
                {
                    efe_efector_num = receso.IDProfesional,
                    esp_especialidad = (int?)null,
                    sede = ag.Sede.EntRoleID,
                    fecha_desde_f = receso.FechaDesde,
                    fecha_hasta_f = receso.FechaHasta,
                    hora_desde_h = new DateTime(1900, 1, 1).Add(receso.HoraDesde ?? new TimeSpan()),
                    hora_hasta_h = new DateTime(1900, 1, 1).Add(receso.HoraHasta ?? new TimeSpan()),
                    mot_motivo = receso.Motivo.Id,
                    motivo = receso.Motivo.Descripcion ?? null,
                    observacion = receso.Observacion,
                };

                // Each site is a separate round trip within the same transaction. An exception
                // midway leaves the earlier sites inserted unless the caller rolls back.
                recesosInsertados.AddRange(
                    DapperIO.Query<Receso, Motivo, Receso>(_connection, sqlCmd, (sqlReceso, sqlMotivo) => { sqlReceso.Motivo = sqlMotivo; return sqlReceso; }, insArgs, _transaction, splitOn: "Id")
                    );
                sedesProcesadas.Add(ag.Sede.EntRoleID);
            }

            return recesosInsertados;
        }

        /// <summary>
        /// Rewrites the dates, hours, motive and, when enabled, the observation of an existing
        /// break. Professional, specialty and site stay unchanged. A missing id updates no rows and
        /// raises no error.
        /// </summary>
        public void Update(Receso receso)
        {
            string sqlCmd = $@"
Update Recesos set
    fecha_desde_f = @fecha_desde_f,
    fecha_hasta_f = @fecha_hasta_f,
    hora_desde_h  = @hora_desde_h,
    hora_hasta_h  = @hora_hasta_h,
    mot_motivo    = @mot_motivo,
    motivo        = @motivo{UpdSetObs}
Where id_receso_num = @id_receso_num
";
            var args = new
            {
                fecha_desde_f = receso.FechaDesde,
                fecha_hasta_f = receso.FechaHasta,
                hora_desde_h = new DateTime(1900, 1, 1).Add(receso.HoraDesde ?? new TimeSpan()),
                hora_hasta_h = new DateTime(1900, 1, 1).Add(receso.HoraHasta ?? new TimeSpan()),
                mot_motivo = receso.Motivo.Id,
                motivo = receso.Motivo.Descripcion ?? null,
                observacion = receso.Observacion,
                id_receso_num = receso.IDReceso,
            };

            DapperIO.Execute(_connection, sqlCmd, args, _transaction);
        }

        /// <summary>
        /// Removes a single break by id within the current transaction. No rows are returned, so
        /// the result of the query call is discarded.
        /// </summary>
        public void Delete(int recesoID)
        {
            string sqlCmd = @"
        Delete from Recesos 
        where ID_Receso_NUM = @recesoID
            ";
            var args = new
            {
                recesoID
            };

            DapperIO.Query<Receso>(_connection, sqlCmd, args, _transaction);
        }

        /// <summary>
        /// Same column layout and Motivo split as Search. FirstOrDefault returns null when no break
        /// has that id.
        /// </summary>
        public Receso GetByID(int recesoID)
        {
            string sql = $@"Select 
	r.Id_Receso_Num iDReceso
    , r.efe_efector_num iDProfesional
    , cast(r.esp_especialidad as int) iDEspecialidad
    , r.Sede iDSede
    , r.fecha_desde_f fechaDesde
    , r.fecha_hasta_f fechaHasta
    , cast(r.hora_desde_h as time) horaDesde
    , cast(r.hora_hasta_h as time) horaHasta{SelObs}
    , r.mot_motivo Id
    , motivos.descripcion Descripcion
From Recesos r
Left Join Motivos on r.mot_motivo = Motivos.id_motivo
WHERE ID_Receso_NUM = @recesoID
            ";

            return DapperIO.Query<Receso, Motivo, Receso>
                (_connection, sql, (sqlReceso, sqlMotivo) => { sqlReceso.Motivo = sqlMotivo; return sqlReceso; }, new { recesoID }, _transaction, splitOn: "Id").FirstOrDefault();
        }

        /// <summary>
        /// Lists appointments that fall inside the break, one Cita per appointment id, ordered by
        /// hour from latest to earliest. Each row also carries agenda, patient, professional, site,
        /// specialty and coverage data. Appointments in the status codes listed by the query are
        /// excluded, while a null status is kept.
        /// </summary>
        public IEnumerable<Cita> GetCitasByAgendas(int agendaID, Receso receso, bool aplicaTodas = false, bool useCollate = false)
        {
            #region
            string sqlText = @"
SELECT  Citas.[ID_CITA_NUM]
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
	,dw.idTransaccion
	,dw.IDClient
	,dw.IDPlan
	,dw.ServiceID
    ,dw.idCitaExterna
	,dw.Especialidad
	,dw.Mensajeria
	,dw.XMLData
	,dw.NroAfiliado
--  Datos de la agenda
	,ae.[EFE_EFECTOR_NUM]
	,ae.[ID_SEDE_NUM]
	,cast(ae.ESP_ESPECIALIDAD as int) ESP_ESPECIALIDAD
	,cast(ae.ESP_ESPECIALIDAD2 as int) ESP_ESPECIALIDAD2
	,cast(ae.ESP_ESPECIALIDAD3 as int) ESP_ESPECIALIDAD3
	,ae.FRECUENCIA_N	FRECUENCIA_AGENDA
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
				FROM [Citas]
				LEFT JOIN [AGENDA_EFECTORES] ae ON Citas.ID_AGENDA_NUM = ae.ID_AGENDA_NUM
				LEFT JOIN [DWCitas] dw ON Citas.ID_CITA_NUM = dw.IdCita
				LEFT JOIN EntityRole     On Citas.PAC_PACIENTE_NUM = EntityRole.EntRoleID
				LEFT JOIN Person         On EntityRole.EntityID = Person.EntityID
				LEFT JOIN EntityRole erag On ae.EFE_EFECTOR_NUM = erag.EntRoleID
				LEFT JOIN Person     pag  On erag.EntityID = pag.EntityID
				LEFT JOIN EntityRole sede on sede.EntRoleID = [ae].ID_SEDE_NUM
				LEFT JOIN EntityRole esp on esp.EntRoleID = dw.Especialidad
				LEFT JOIN EntityRole esp1 on esp1.EntRoleID = ae.ESP_ESPECIALIDAD
				LEFT JOIN EntityRole esp2 on esp2.EntRoleID = ae.ESP_ESPECIALIDAD2
				LEFT JOIN EntityRole esp3 on esp3.EntRoleID = ae.ESP_ESPECIALIDAD3
				LEFT JOIN EntityRole cob on dw.IDClient = cob.EntityID " + (useCollate ? "COLLATE Latin1_General_CI_AI " : "") +@" AND cob.RoleID =30
				LEFT JOIN EntityRole pla on dw.IDPlan = pla.EntityID " + (useCollate ? "COLLATE Latin1_General_CI_AI " : "") +@"  AND pla.RoleID =34
				WHERE 
					(Citas.ESC_ESTADO_CITA IS NULL OR Citas.ESC_ESTADO_CITA NOT IN ('N', 'A', 'X', 'B', 'R', 'Z', 'O', 'P', 'K', 'T'))";
            #endregion

            // Without aplicaTodas, only the given agenda is searched. With it, agendaID is
            // ignored, and the search covers every agenda of the break's professional whose
            // validity period includes the current server time.
            if (!aplicaTodas)
            {
                sqlText += " AND Citas.ID_AGENDA_NUM = @agendaID";
            } 
            else
            {
                sqlText += @" AND ae.EFE_EFECTOR_NUM = @profesionalID
            -- AND ae.ESP_ESPECIALIDAD = @especialidadID
            -- AND ae.ID_SEDE_NUM = @sedeID
            AND ae.VIGENCIA_DESDE_F <= GETDATE()
            AND (ae.VIGENCIA_HASTA_F IS NULL OR ae.VIGENCIA_HASTA_F >= GETDATE())";
            }

            // Both ends are inclusive. A break with no end date gives a null
            // @fechaHasta, which is treated as unbounded.
            sqlText += " AND Citas.FECHA_F >= @fechaDesde AND (@fechaHasta IS NULL OR Citas.FECHA_F <= @fechaHasta)";

            // The hour range applies only to a break that starts and ends on the same day with
            // both hours set. For example, a break on one day from 12:00 to 14:00 keeps
            // appointments from 12:00 to 14:00 inclusive. A multi-day break, or one with no end
            // date, takes every appointment on its days.
            if (receso.FechaDesde.Date == receso.FechaHasta?.Date && receso.HoraDesde != null && receso.HoraHasta != null)
                sqlText += " AND CAST(Citas.HORA_H AS TIME) BETWEEN @horaDesde AND @horaHasta";

            sqlText += " ORDER BY Citas.HORA_H DESC";

            var args = new
            {
                agendaID,
                fechaDesde = receso.FechaDesde,
                fechaHasta = receso.FechaHasta,
                horaDesde = receso.HoraDesde,
                horaHasta = receso.HoraHasta,
                especialidadID = receso.IDEspecialidad,
                profesionalID = receso.IDProfesional,
                sedeID = receso.IDSede,
                aplicaTodas = aplicaTodas ? 1 : 0,
            };

            IEnumerable<CitaDTO> dtos = DapperIO.Query<CitaDTO>(_connection, sqlText, args, _transaction);

            // Several rows can share one appointment id. The first row builds the Cita, and each
            // later row adds its prestación. The cast requires ToCita to give Prestaciones a
            // List<CitaPrestacion>, otherwise it throws.
            var citas = new Dictionary<int, Cita>();
            foreach (var dto in dtos)
            {
                Cita cita;
                if (!citas.TryGetValue(dto.ID_CITA_NUM, out cita))
                {
                    cita = dto.ToCita();
                    citas.Add(dto.ID_CITA_NUM, cita);
                } else
                {
                    ((List<CitaPrestacion>)cita.Prestaciones).Add(dto.GetPrestacion());
                }
            }

            // Returns the appointments in the order they were first seen, which keeps the
            // hour-descending order of the query.
            return citas.Values.ToList();
            
        }
    }
}
