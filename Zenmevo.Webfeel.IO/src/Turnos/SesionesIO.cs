/*
 * Searches recurring sessions by building one SQL statement from a criteria object and mapping its
 * rows into Sesion objects with their exceptions attached. Search first turns the criteria into a
 * WHERE clause. HaceQuery then assembles the select list, the joins and that clause, with the
 * TraerDatos flags adding description and scheme columns, and runs it through Dapper with the same
 * criteria object supplying every @ parameter. Exceptions come from a left join, so one session
 * can span several rows, and those rows are folded into a dictionary keyed by session id.
 * GetSesion wraps Search synchronously for a single session.
 */
using Dapper;
using Zenmevo.Webfeel.IO.DTOs;
using Zenmevo.Webfeel.Models.Turnos;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO.Turnos
{
    public class SesionesIO : IO
    {
        public SesionesIO(IDbConnection connection,
                        IDbTransaction transaction = null)
                        : base(connection, transaction)
        { }

        public async Task<IEnumerable<Sesion>> Search(CriterioBuscaSesiones criterio)
        {
            // armo la clausula where
            var clausualWhere = GetClausualWhere(criterio);
            // hago
            return await HaceQuery(clausualWhere, criterio).ConfigureAwait(false);
        }

        #region metodos privados
        /// <summary>
        /// Each criterion that is set adds one predicate, and all of them are joined with AND, so
        /// an empty criteria object returns every session. A single PacienteID takes precedence
        /// over the Pacientes list, which Dapper expands for the IN.
        /// </summary>
        private string GetClausualWhere(CriterioBuscaSesiones criterio)
        {
            var clausulaWhere =  new List<string>();

            // Id sesion
            if (criterio.IdSesion.HasValue)
            {
                clausulaWhere.Add("(s.IdSesion = @IdSesion)");
            }
            // Dentro del periodo de vigencia?
            if (criterio.Desde.HasValue)
                clausulaWhere.Add("(s.VigenciaHasta IS NULL OR s.VigenciaHasta >= @Desde)");

            // Together with the Desde predicate above, this keeps sessions whose validity overlaps
            // the requested range, and a null bound on the session counts as open. Example: Desde
            // = 1 March excludes a session whose VigenciaHasta is 28 February, but a session with
            // a null VigenciaHasta passes.
            if (criterio.Hasta.HasValue)
                clausulaWhere.Add("(s.VigenciaDesde IS NULL OR s.VigenciaDesde <= @Hasta)");

            // efector/agendable
            if (criterio.AgendableID.HasValue)
                clausulaWhere.Add("s.Efector= @AgendableID");

            // especialdiad
            if (criterio.EspecialidadID.HasValue)
                clausulaWhere.Add("s.Especialidad= @EspecialidadID");

            // sede
            if (criterio.SedeID.HasValue)
                clausulaWhere.Add("s.Sede = @SedeID");

            // empresa
            if (criterio.Empresas != null)
            {
                throw new NotImplementedException();
            }

            // paciente
            if (criterio.PacienteID.HasValue)
                clausulaWhere.Add("s.Paciente = @PacienteID");
            else if (criterio.Pacientes != null)
                clausulaWhere.Add("s.Paciente IN @Pacientes");

            // confirmada o con ventana de reserva
            if (criterio.SoloActivas)
            {
                // Keeps confirmed sessions, and unconfirmed ones whose reservation window contains
                // the database server's current time from GETDATE; a null window bound counts as
                // open.
                clausulaWhere.Add("(s.Confirmado = 1 OR ((VigenciaDesdeReserva IS NULL OR VigenciaDesdeReserva <= GETDATE())  AND (VigenciaHastaReserva IS NULL OR VigenciaHastaReserva >= GETDATE())))");
            }
            if (criterio.FechaCita.HasValue)
            {
                // Keeps only sessions for which dbo.CorrespondePeriodicidad, given FechaCita, 'M'
                // and the session's Ocurrencia, returns non-zero.
                clausulaWhere.Add("(dbo.CorrespondePeriodicidad(@FechaCita, 'M', s.ocurrencia) <> 0)");
            }

            // armamos la clausula where completa
            if (clausulaWhere.Count > 0)
                return " WHERE " + string.Join(" AND ", clausulaWhere);
            else
                return "";
        }
        /// <summary>
        /// The SQL is appended in a fixed order: base columns, optional description columns,
        /// optional scheme columns, service and exception columns, FROM with the agenda join, the
        /// optional scheme join, the remaining joins, then WHERE and ORDER BY. The optional blocks
        /// must stay in these slots, because Dapper maps each row by column position.
        /// </summary>
        private async Task<IEnumerable<Sesion>> HaceQuery(string clausulaWhere, CriterioBuscaSesiones criterio)
        {
            // The select maps to SesionDTO up to the '1' IdSesionExcepcion1 literal; the exception
            // columns follow it and map to SesionExcepcion.
            var sql = @"
select s.[IdSesion]
	,s.[Paciente]
	,AE.ID_AGENDA_NUM
    ,Person.EntityID PacienteEntityID
	,s.[VigenciaDesde]
	,s.[VigenciaHasta]
	,s.[Dia]		DiaSemana
    ,CAST(s.[HoraInicio] AS TIME)	[HoraInicio]
	,s.[IdTipoPeriodicidad]
	,s.[Especialidad]
	,s.[Subespecialidad]
	,s.[Sede]
    ,s.[Efector]
	,s.[FechaNovedad]
	,s.[Usuario]
	,s.[CantidadABrindar]
	,s.FormaAtencion FormaAtencionSesion
	,s.[Observaciones]
	,s.[Confirmado]
	,s.[VigenciaDesdeReserva]
	,s.[VigenciaHastaReserva]
	,s.[Ocurrencia]
--	,s.[USU_Usuario]
--	,s.[HORA_TO_H]
--	,s.[SLOTS]
";
            // Description columns are also added whenever a single session is requested by id,
            // even without the Descripciones flag.
            if (criterio.TraerDatos.HasFlag(TraerDatosSesiones.Descripciones) || criterio.IdSesion.HasValue)
            {
                // Each specialty description falls back to the NAME value when DESCRIPCION is null
                // or blank after trimming.
                sql += @"
-- Datos del paciente
	,Person.SurNames	SurnamesPaciente
	,Person.Names		NamesPaciente
--	,Person.SurNames + ' ' + Person.Names					DescripPaciente
-- Datos de la sede de la cita
    , dbo.valores('DENOMINACION', sede.ConsolidatedXML)		DescripSede
-- Datos de la Especialidad de la cita    --, dbo.valores('DESCRIPCION', esp.ConsolidatedXML)		DescripEspecialidadCita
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

            // FormaAtencion here uses the session's own value and falls back to the scheme's value
            // when the session's is null.
            if (criterio.TraerDatos.HasFlag(TraerDatosSesiones.Esquemas))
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
	,isnull(s.FormaAtencion, ee.FormaAtencion ) FormaAtencion
-- Datos del espacio físico
	,ef.Descripcion						EF_Descripcion
	,ef.Codigo							EF_Codigo
	,ef.[ID_TIPO_ESPACIO_FISICO_NUM]	EF_Tipo
";
        }
        // Columns appended by the optional blocks above sit before the IdSesionExcepcion1 literal
        // and go to the DTO. Dapper splits at sex.IdSesionExcepcion, so a session row with no
        // exception gives a null exception.
        sql += @"
	,serv.EntityID ServiceID, serv.Code PrestacionCode, serv.Description PrestacionDescripcion 
	, '1' IdSesionExcepcion1
	,sex.[IdSesionExcepcion]
	,sex.[IdSesion]
	,sex.[VigenciaDesde]
	,sex.[VigenciaHasta]
--	,sex.[Dia]
--	,sex.[HoraInicio]
	,sex.[IdTipoMotivoExcepcion]
	,sex.[Facturable]
	,sex.[Liquidable]
	,sex.[Observaciones]
--	,sex.[Paciente]
--	,sex.[Efector]
--	,sex.[Especialidad] SexEspecialidad
--	,sex.[Sede] sexSede

from  SE_Sesion s
left join  SE_SesionExcepcion sex on sex.idsesion = s.idsesion
left JOIN [AGENDA_EFECTORES] ae ON s.Efector = ae.EFE_EFECTOR_NUM 
					-- Que la agenda de la cita se corresponda el periodo de la secion especialidad sede, hora de inicio  y dia de esquema
							 and ae.VIGENCIA_DESDE_F <= s.VigenciaDesde 
							 and (ae.VIGENCIA_HASTA_F is null or ae.VIGENCIA_HASTA_F  >= s.VigenciaHasta)
							and s.Especialidad in (  ae.ESP_ESPECIALIDAD , ae.ESP_ESPECIALIDAD2, ae.ESP_ESPECIALIDAD3)
							and ae.ID_ESTADO_REGISTRO = 'A'
							and ae.ID_SEDE_NUM = s.Sede						
";
        // The subquery picks, for the session's agenda, the active scheme on the same weekday
        // whose hours contain HoraInicio and whose validity covers FechaCita, or else Desde and
        // Hasta. When these are null, no validity check applies. Among several matches, the
        // highest ID_ESE_NUM wins.
        if (criterio.TraerDatos.HasFlag(TraerDatosSesiones.Esquemas))
        {
            // AE matches only an active agenda for the session's agendable and sede that lists the
            // session's specialty in one of its three slots and whose validity spans the session's
            // whole period. Without such an agenda, or without a matching scheme, this inner join
            // drops the session from the result.
            sql += @"
inner JOIN[ESQUEMAS_EFECTORES] EE ON AE.ID_AGENDA_NUM = EE.AGE_AGENDA_NUM
							-- NO SE VALIDA que la hora de inicio de la sesion caiga en frecuencia con los slots de la agenda/ esquema
							-- NO SE VALIDA Que esa agenda tenga un esquema que se abarque completo al periodo de la sesion
							and ee.ID_ESE_NUM in (
									SELECT  top 1 e.ID_ESE_NUM FROM esquemas_efectores e
									WHERE e.AGE_AGENDA_NUM = ae.id_agenda_num
									AND s.Dia = e.DIA_N
									AND (	s.HoraInicio  between  CAST(e.HORA_DESDE_H AS TIME) and CAST(e.HORA_HASTA_H AS TIME) )
									AND (	isnull(@FechaCita,@Desde) is null OR e.[VIGENCIA_HASTA_F] IS NULL 
											OR e.[VIGENCIA_HASTA_F] >= isnull(@FechaCita,@Desde) )
									AND (	isnull(@FechaCita,@Hasta) is null OR e.[VIGENCIA_DESDE_F] IS NULL 
											OR e.[VIGENCIA_DESDE_F] <= isnull(@FechaCita,@Hasta) )
									AND e.ID_ESTADO_REGISTRO = 'A'
									----Verificar que los horarios sean múltiplos de la frecuencia
									---- And((datediff(mi, s.HoraInicio, e.HORA_DESDE_H) % isNull(e.FRECUENCIA_N, ae.FRECUENCIA_N)) = 0)
									ORDER BY e.ID_ESE_NUM desC  --Tomamos el mas nuevo si es que cargaron superpuestos
							)
Left Join ESPACIOS_FISICOS ef on ef.ID_ESPACIO_FISICO_NUM = ee.ID_ESPACIO_FISICO_NUM
";
        }

        // PacienteEntityID and the serv columns, selected in every search, use these joins, so
        // they are always added.
        sql += @"
LEFT JOIN EntityRole     On s.Paciente = EntityRole.EntRoleID
LEFT JOIN Person         On EntityRole.EntityID = Person.EntityID
LEFT JOIN EntityRole erag On ae.EFE_EFECTOR_NUM = erag.EntRoleID
LEFT JOIN Person     pag  On erag.EntityID = pag.EntityID
LEFT JOIN EntityRole sede on sede.EntRoleID = s.SEDE
LEFT JOIN EntityRole esp on esp.EntRoleID = s.Especialidad
LEFT JOIN EntityRole esp1 on esp1.EntRoleID = ae.ESP_ESPECIALIDAD
LEFT JOIN EntityRole esp2 on esp2.EntRoleID = ae.ESP_ESPECIALIDAD2
LEFT JOIN EntityRole esp3 on esp3.EntRoleID = ae.ESP_ESPECIALIDAD3
--LEFT JOIN EntityRole cob on DWCitas.IDClient = cob.EntityID AND cob.RoleID =30
--LEFT JOIN EntityRole pla on DWCitas.IDPlan = pla.EntityID AND pla.RoleID =34
Left Join ( 	Select Participation.EntRoleID, Max(ActSequenceId) ActSequenceId
				  From Participation
				Inner Join Act 
					on Act.ActID = Participation.ActID
				 Where Act.ActTypeID = @ActTypeIDDatosPersonales
				   And Participation.ParticipationType in (10, 11)
				 Group By Participation.EntRoleID
			) LastActSequence on LastActSequence.EntRoleID = EntityRole.EntRoleID
 Left Join Act on Act.ActSequenceID = LastActSequence.ActSequenceId
-- cob y plan
 left join EntityRole cob on Act.XMLData.value('(/ACT/CoberturaPrincipal/Financiadoras/Organizacion)[1]', 'nvarchar(30)') = cob.EntRoleID  AND cob.RoleID =30
 left join EntityRole pla on Act.XMLData.value('(/ACT/CoberturaPrincipal/Financiadoras/Plan)[1]', 'nvarchar(30)') = pla.EntRoleID   AND pla.RoleID =34
-- Prestacion
 LEFT  join entityrelation esp_presta on esp_presta.entityID = esp.EntityID and esp_presta.RolID = 997  and esp_presta.RolRelatedID is null and esp_presta.RelationType = 'especialidad-prestacion'
 LEFT  join Services serv on  esp_presta.EntityRelatedID = serv.EntityID 
";
        // The WHERE must follow the last join; the newlines keep it from running into the
        // preceding SQL text.
        sql = sql + '\n' + clausulaWhere + '\n';
            sql += " Order By s.VigenciaDesde, s.HoraInicio";
            // The dictionary is keyed by IdSesion so that the several rows a session gets from
            // multiple exceptions collapse into one Sesion. Example: session 7 with two exceptions
            // yields two rows. The first row creates the Sesion, and the second finds it and only
            // appends its exception, leaving one Sesion with two Excepciones.
            var sesiones = new Dictionary<int, Sesion>();
            // The sequence QueryAsync returns is discarded; the results are read from the
            // dictionary that the mapping lambda fills.
            await _connection.QueryAsync<Webfeel.IO.DTOs.SesionDTO, SesionExcepcion, Sesion>(sql,
                    (_sesionDto, _excepcion) =>
                    {
                        Sesion sesion;
                        // Checamos si ya tenemos cargada la sesion
                        if (!sesiones.TryGetValue(_sesionDto.IDSESION, out sesion))
                        {
                            // Only the first row of a session builds it, and later rows add just
                            // their exception. The Add below casts Excepciones to
                            // List<SesionExcepcion>, so ToSesion must put a List there or the cast
                            // throws InvalidCastException.
                            sesion = _sesionDto.ToSesion();
                            sesiones.Add(sesion.IdSesion, sesion);
                        }
                        // Si hay excepcion, se carga.
                        if (_excepcion != null)
                        {
                            ((List<SesionExcepcion>)sesion.Excepciones).Add(_excepcion);
                        }
                        // retornamos la sesion
                        return sesion;
                    }
                    ,
                    param: criterio
                    ,
                    splitOn: "IdSesionExcepcion",
                    transaction: _transaction
                )
                .ConfigureAwait(false);

            // Lso devovlems
            return sesiones.Values.AsEnumerable<Sesion>();
        }
        #endregion


        /// <summary>
        /// Blocks on Search, requesting both descriptions and schemes, and returns the matching
        /// session or null. Because the scheme join is inner, a session without a matching scheme
        /// also gives null.
        /// </summary>
        public Sesion GetSesion(int? IdSesion, DateTime? fechaCita)
        {
            CriterioBuscaSesiones criterio = new CriterioBuscaSesiones()
            {
                IdSesion = IdSesion,
                FechaCita = fechaCita,
                TraerDatos = TraerDatosSesiones.Descripciones | TraerDatosSesiones.Esquemas
            };

            // With a null IdSesion, Search applies no id filter and fetches every session. The int
            // id never equals null, though, so the result is null.
            return Search(criterio).GetAwaiter().GetResult().Where(s => s.IdSesion == IdSesion).FirstOrDefault();
        }
    }
}
