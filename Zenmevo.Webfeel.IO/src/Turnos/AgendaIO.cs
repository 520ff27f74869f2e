/*
 * Reads and writes schedule rows in AGENDA_EFECTORES and their weekly schemes in
 * ESQUEMAS_EFECTORES through Dapper, using the connection and transaction passed to the IO base.
 * All public reads go through HaceGetAgendaEsquema, which builds one SELECT by appending a clause
 * for each filter given and returns one flat AgendaEsquemaDTO per agenda/scheme pair. Callers then
 * either return those rows as they are or group them by agenda id with ConvertDTOs2Agendas.
 * Insert, Update and Delete touch only the agenda table; schemes are not written here.
 */
using Dapper;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Zenmevo.Webfeel.Models.Turnos.Orders;


namespace Zenmevo.Webfeel.IO.Turnos
{
    public class AgendaIO : IO
    {

        public AgendaIO(IDbConnection connection, IDbTransaction transaction = null) :
            base(connection, transaction)
        {
        }

        public IEnumerable<Agenda> GetAgendaFiltrado(
            int? AgendaId = null,
            int? AgendableId = null,
            int? EspecialidadId = null,
            int? SedeId = null,
            int? DiaSem = null,
            DateTime? Desde = null,
            DateTime? Hasta = null,
            DateTime? HsDesde = null,
            DateTime? HsHasta = null,
            IEnumerable<string> Empresas = null,
            bool datosCompletos = false,
            bool useCollate = false)
        {
            // The builder takes a list of ids, so a single id is wrapped in one; null stays null
            // so no id clause is added, whereas an empty list would match nothing.
            var agid = AgendaId.HasValue ? new List<int>() { AgendaId.Value } : null;
            var dtos = HaceGetAgendaEsquema(agid, AgendableId, EspecialidadId, SedeId, DiaSem, Desde, Hasta, HsDesde, HsHasta, Empresas, datosCompletos, useCollate: useCollate);
            return ConvertDTOs2Agendas(dtos).Values.ToList();
        }
        /// <summary>
        /// A null AgendaIds applies no id filter, but an empty sequence returns no agendas, because
        /// the builder then appends AND 1=0.
        /// </summary>
        public IEnumerable<Agenda> GetAgendas(
           IEnumerable<int> AgendaIds = null, IEnumerable<string> Empresas = null, bool datosCompletos = false,
           bool useCollate = false, DateTime? desde = null, DateTime? hasta = null)
        {
            var dtos = HaceGetAgendaEsquema(AgendaIds: AgendaIds, Empresas: Empresas, datosCompletos: datosCompletos, useCollate: useCollate, Desde: desde, Hasta: hasta);
            return ConvertDTOs2Agendas(dtos).Values.ToList();
        }

        public IEnumerable<AgendaEsquema> GetAgendaEsquemaFiltrado(
            int? AgendaId = null,
            int? AgendableId = null,
            int? EspecialidadId = null,
            int? SedeId = null,
            int? DiaSem = null,
            DateTime? Desde = null,
            DateTime? Hasta = null,
            DateTime? HsDesde = null,
            DateTime? HsHasta = null,
            IEnumerable<string> Empresas = null,
            bool datosCompletos = false,
            int? TipoAtencion = null,
            List<int> listaSedes = null,
            bool useCollate = false
            )
        {
            var agid = AgendaId.HasValue ? new List<int>() { AgendaId.Value } : null;
            var dtos = HaceGetAgendaEsquema(agid, AgendableId, EspecialidadId, SedeId, DiaSem, Desde, Hasta, HsDesde, HsHasta, Empresas, datosCompletos, TipoAtencion, listaSedes, useCollate: useCollate);
            // Each scheme gets its Agenda back-reference set before it is wrapped. Agendas with no
            // schemes yield nothing here. The projection is deferred, so every enumeration of the
            // result builds new AgendaEsquema objects.
            return ConvertDTOs2Agendas(dtos).Values
                .SelectMany(a => a.Esquemas,
                    (a, e) =>
                    {
                        e.Agenda = a;
                        return e;
                    }
                ).Select(e => new AgendaEsquema(e));
        }

        public IEnumerable<AgendaEsquemaDTO> GetAgendaEsquemaDTOFiltrado(
            int? AgendaId = null,
            int? AgendableId = null,
            int? EspecialidadId = null,
            int? SedeId = null,
            int? DiaSem = null,
            DateTime? Desde = null,
            DateTime? Hasta = null,
            DateTime? HsDesde = null,
            DateTime? HsHasta = null,
            IEnumerable<string> Empresas = null,
            bool datosCompletos = false,
            bool useCollate = false
            )
        {
            var agid = AgendaId.HasValue ? new List<int>() { AgendaId.Value } : null;
            var dtos = HaceGetAgendaEsquema(agid, AgendableId, EspecialidadId, SedeId, DiaSem, Desde, Hasta, HsDesde, HsHasta, Empresas, datosCompletos, useCollate: useCollate);
            // Rows come back ungrouped; an agenda with no schemes still appears once, with its
            // scheme columns empty because of the left join.
            return dtos;
        }

        /// <summary>
        /// IMPORTANTE: siempre devuelva los parámetros necesarios para mapear un AgendaEsquemaDTO
        /// Si da vuelta un AgendaEsquemaDTO con valores nulos (debido a que fue realizado un left join)
        /// deveulva un null. Ya que de lo contrario se va a mapear un esquema que en realidad no existe.
        /// </summary>
        private IEnumerable<AgendaEsquemaDTO> HaceGetAgendaEsquema(
            IEnumerable<int> AgendaIds = null,
            int? AgendableId = null,
            int? EspecialidadId = null,
            int? SedeId = null,
            int? DiaSem = null,
            DateTime? Desde = null,
            DateTime? Hasta = null,
            DateTime? HsDesde = null,
            DateTime? HsHasta = null,
            IEnumerable<string> Empresas = null,
            bool datosCompletos = false,
            int? TipoAtencion = null,
            List<int> listaSedes = null,
            bool useCollate = false
            )
        {
			// Column aliases match AgendaEsquemaDTO property names so Dapper maps them by name;
			// the specialty columns are cast to int for the same mapping.
			var Qry = @"
SELECT AE.[ID_AGENDA_NUM]		AgendaId
	,AE.[EFE_EFECTOR_NUM]		AgendableId
	,cast(AE.[ESP_ESPECIALIDAD] as int)		EspecialidadId
	,AE.[ID_SEDE_NUM]			SedeId
	,AE.[VIGENCIA_DESDE_F]		AgeVigenciaDesde
	,AE.[VIGENCIA_HASTA_F]		AgeVigenciaHasta
	,AE.[FRECUENCIA_N]			AgeFrecuencia
	,cast(AE.[ESP_ESPECIALIDAD2] as int)		Especialidad2Id
	,cast(AE.[ESP_ESPECIALIDAD3] as int)		Especialidad3Id
	,EE.[ID_ESE_NUM]			EsquemaId
	,EE.[DIA_N]					DiaSemana
	,CAST(EE.[HORA_DESDE_H] AS TIME)			HoraDesde
	,CAST(EE.[HORA_HASTA_H] AS TIME)			HoraHasta
	,EE.[ID_ESPACIO_FISICO_NUM]	EspacioFisicoId
	,EE.[VIGENCIA_DESDE_F]		EsqVigenciaDesde
	,EE.[VIGENCIA_HASTA_F]		EsqVigenciaHasta
	,EE.[FRECUENCIA_N]			EsqFrecuencia
	,EE.[Sobreturnos]
	,EE.[FormaAtencion]
";

			// These descriptive columns refer to the aliases joined under the same flag below, so
			// both blocks must stay switched together. The replace strips ", " plus the first
			// names from the surname field, e.g. SurNames "A, B" with Names "B" gives "A".
			if (datosCompletos)
			{
				Qry += @"
	,er_sede.EntityID								AS SedeEntityID
	,er_sede.ConsolidatedXML						AS SedeConsolidatedXml
	,Person.Names			AS AgendableNames
	, replace( Person.SurNames, ', ' + Person.Names, '') 	AS AgendableSurnames
	,Person.EntityID		AS AgendableEntityID
	,er_prof.dateFrom		AS AgendableDateFrom
	,er_prof.dateTo			AS AgendableDateTo
	,dbo.valores('DESCRIPCION', er_esp.ConsolidatedXML)		AS EspecialidadDescrip
	,er_esp.EntityID		AS EspecialidadEntityID
	,dbo.valores('DESCRIPCION', er_esp2.ConsolidatedXML)	AS Especialidad2Descrip
	,er_esp2.EntityID		AS Especialidad2EntityID
	,dbo.valores('DESCRIPCION', er_esp3.ConsolidatedXML)	AS Especialidad3Descrip
	,er_esp3.EntityID		AS Especialidad3EntityID
	,ef.Descripcion		EspacioFisicoDescrip
	,ef.Codigo			EspacioFisicoCodigo
";
			}

			// The left join keeps agendas that have no schemes, yielding rows whose EE columns are
			// null; ConvertDTOs2Agendas skips those by EsquemaId.
			Qry += @"
FROM [AGENDA_EFECTORES] AE
LEFT JOIN [ESQUEMAS_EFECTORES] EE
ON AE.ID_AGENDA_NUM = EE.AGE_AGENDA_NUM 
";
			if (datosCompletos)
			{
				Qry += @"
left Join entityrole er_sede on AE.ID_SEDE_NUM = er_sede.EntRoleID
left Join entityrole er_prof on AE.EFE_EFECTOR_NUM = er_prof.EntRoleID
left join person on er_prof.EntityID = Person.EntityID
left Join entityrole er_esp on AE.ESP_ESPECIALIDAD = er_esp.EntRoleID
left Join entityrole er_esp2 on AE.ESP_ESPECIALIDAD2 = er_esp2.EntRoleID
left Join entityrole er_esp3 on AE.ESP_ESPECIALIDAD3 = er_esp3.EntRoleID
left join ESPACIOS_FISICOS ef on ee.ID_ESPACIO_FISICO_NUM = ef.ID_ESPACIO_FISICO_NUM
";
			}

			// The always-true condition lets every later filter start with AND.
			Qry += " WHERE 1=1 ";

            // Ids are inlined as a list, e.g. [3, 7] becomes IN (3,7).
            if (AgendaIds != null)
                Qry += AgendaIds.Any() ? " AND AE.[ID_AGENDA_NUM] IN (" + String.Join(",", AgendaIds) + ")" : " AND 1=0";
            if (AgendableId.HasValue)
                Qry += " AND AE.[EFE_EFECTOR_NUM] = " + AgendableId.ToString();
            if (EspecialidadId.HasValue)
                Qry += " AND (AE.[ESP_ESPECIALIDAD] = '" + EspecialidadId.ToString() + "' OR AE.[ESP_ESPECIALIDAD2] = '" + EspecialidadId.ToString() + "' OR AE.[ESP_ESPECIALIDAD3] = '" + EspecialidadId.ToString() + "') ";
            // Builds a comma list, e.g. [1, 2] gives "1,2,", then trims the trailing comma. If
            // SedeId is also given both clauses apply, so the result is their intersection.
            if (listaSedes != null && listaSedes.Any())
            {
                string sedeIdList = "";
                for (var i = 0; i < listaSedes.Count(); i++)
                {
                    sedeIdList += listaSedes[i].ToString() + ",";
                }
                sedeIdList = sedeIdList.TrimEnd(',');
                Qry += " AND AE.[ID_SEDE_NUM] IN (" + sedeIdList + ")";
            }
            if (SedeId.HasValue)
                Qry += " AND AE.[ID_SEDE_NUM] = " + SedeId.ToString();
            if (DiaSem.HasValue)
                Qry += " AND ee.dia_n = " + DiaSem.ToString();

			// With Hasta below, this keeps agendas and schemes whose validity period overlaps the
			// range from Desde to Hasta; a null end or start counts as open.
			if (Desde.HasValue)
				Qry += @"
AND (AE.[VIGENCIA_HASTA_F] IS NULL OR AE.[VIGENCIA_HASTA_F] >= @Desde) 
AND (EE.[VIGENCIA_HASTA_F] IS NULL OR EE.[VIGENCIA_HASTA_F] >= @Desde) 
";
			if (Hasta.HasValue)
				Qry += @"
AND (AE.[VIGENCIA_DESDE_F] IS NULL OR AE.[VIGENCIA_DESDE_F] <= @Hasta) 
AND (EE.[VIGENCIA_DESDE_F] IS NULL OR EE.[VIGENCIA_DESDE_F] <= @Hasta) 
";
			// Casting a datetime to float gives days plus the fraction of a day, so subtracting
			// the floor leaves only the time of day, e.g. noon is 0.5. This keeps schemes that end
			// at or after HsDesde's clock time regardless of the date part.
			if (HsDesde.HasValue)
				Qry += " and (cast(HORA_HASTA_H as float) - floor(cast(HORA_HASTA_H as float))) >= (cast(@HsDesde as float) - floor(cast(@HsDesde as float))) ";
			// Keeps schemes starting at or before HsHasta's clock time; with HsDesde this selects
			// schemes overlapping the hour window.
			if (HsHasta.HasValue)
				Qry += " and (cast(HORA_DESDE_H as float) - floor(cast(HORA_DESDE_H as float))) <= (cast(@HsHasta as float) - floor(cast(@HsHasta as float))) ";
			if (TipoAtencion.HasValue)
				Qry += " AND (FormaAtencion = " + TipoAtencion.ToString() +  " OR FormaAtencion is null)";

            // Null, empty, or a list containing "*" applies no company filter. Otherwise the
            // agenda's site must be an EntityRole with RoleID 994 whose entity is related to one
            // of the listed companies. useCollate puts COLLATE Modern_Spanish_CI_AS on
            // EntityRelatedID so the equality is evaluated under that collation.
            if (Empresas != null && Empresas.Any() && !Empresas.Contains("*"))
            {
                Qry += @"
-- chequeamos exista en las sedes de esa empresa
And ae.id_sede_num In (
    Select EntityRole.EntRoleID from EntityRelation 
     Inner Join EntityRole on EntityRelation.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = EntityRole.EntityID and EntityRole.RoleID = 994
     Where EntityRelation.EntityID in @Empresas
)";
            }

            
            // Only the values written as @ parameters travel here; Empresas becomes an array so
            // Dapper expands "in @Empresas" into one parameter per item.
            var param = new {
				Desde = Desde,
				Hasta = Hasta,
				Empresas = Empresas?.ToArray(),
				HsDesde = HsDesde,
				HsHasta = HsHasta
            };

            // Buffered, so all rows are read before returning.
            return _connection.Query<AgendaEsquemaDTO>(Qry, param, _transaction, true);
        }

        /// <summary>
        /// Rows need not be ordered: the first row seen for an AgendaId builds the Agenda and later
        /// rows only add schemes, so agenda fields come from that first row. E.g. rows (agenda 1,
        /// scheme 10), (1, 11), (2, none) give agenda 1 with two schemes and agenda 2 with an empty
        /// list.
        /// </summary>
        private Dictionary<int, Agenda> ConvertDTOs2Agendas(IEnumerable<AgendaEsquemaDTO> dtos)
        {
            var agendas = new Dictionary<int, Agenda>();
            foreach (var dto in dtos)
            {
                Agenda agenda;
                if (!agendas.TryGetValue(dto.AgendaId, out agenda))
                {
                    agenda = dto.ToAgenda();
                    agendas.Add(dto.AgendaId, agenda);
                }

                // OJO: un resultado del query puede causar que un esquema sea NULL.
                // Eso lo identificamos a través del EsquemaId
                if (dto.EsquemaId > 0) // Si tiene EsquemaId usarlo, de lo contrario quedará null
                {
                    var esq = dto.ToEsquema();
                    agenda.Esquemas.Add(esq);
                }
            }
            return agendas;
        }

        /// <summary>
        /// A null agenda throws ArgumentNullException before any SQL runs.
        /// </summary>
        public Agenda Insert(Agenda agenda)
        {
            if (agenda == null)
            {
                throw new ArgumentNullException(nameof(agenda));
            }

            var dto = AgendaEsquemaDTO.FromAgenda(agenda);
            // Physical space and removal date are written as NULL, state as 'A' and early demand
            // as 'N'. SCOPE_IDENTITY in the same batch returns the identity generated by this
            // insert.
            var Qry = @"
INSERT INTO [dbo].[AGENDA_EFECTORES]
	([EFE_EFECTOR_NUM]
	,[ESP_ESPECIALIDAD]
	,[ID_SEDE_NUM]
	,[VIGENCIA_DESDE_F]
	,[VIGENCIA_HASTA_F]
	,[ID_ESPACIO_FISICO_NUM]
	,[FRECUENCIA_N]
	,[FECHA_BAJA_F]
	,[ID_ESTADO_REGISTRO]
	,[DEMANDA_TEMPRANA_SN]
	,[ESP_ESPECIALIDAD2]
	,[ESP_ESPECIALIDAD3])
VALUES
	(@AgendableId
	,@EspecialidadId
	,@SedeId
	,@AgeVigenciaDesde
	,@AgeVigenciaHasta
	,NULL		-- Por ahora los espacios físicos van contra el esquema
	,@AgeFrecuencia
	,NULL		-- Agenda nueva: no registramos la fecha de baja
	,'A'
	,'N'
	,@Especialidad2Id
	,@Especialidad3Id)

SELECT CAST(SCOPE_IDENTITY() as int)
";
            var newId = _connection.ExecuteScalar<int>(Qry, dto, _transaction);
            // The generated id is written back onto the same instance that is returned.
            agenda.ID = newId;

			// Desde este método NO se insertan los esquemas
            return agenda;
        }

        /// <summary>
        /// Matches the row by AgendaId from the DTO and overwrites only the listed columns;
        /// physical space, removal date and state keep their stored values. No row count is
        /// checked, so an unknown id changes nothing without error.
        /// </summary>
        public void Update(Agenda agenda)
        {
            var dto = AgendaEsquemaDTO.FromAgenda(agenda);
            var Qry = @"
UPDATE [dbo].[AGENDA_EFECTORES]
SET [EFE_EFECTOR_NUM] = @AgendableId
	,[ESP_ESPECIALIDAD] = @EspecialidadId
	,[ID_SEDE_NUM] = @SedeId
	,[VIGENCIA_DESDE_F] = @AgeVigenciaDesde
	,[VIGENCIA_HASTA_F] = @AgeVigenciaHasta
	--,[ID_ESPACIO_FISICO_NUM] = -- Por ahora los espacios físicos van contra el esquema
	,[FRECUENCIA_N] = @AgeFrecuencia
	--,[FECHA_BAJA_F] = <FECHA_BAJA_F, smalldatetime,>
	--,[ID_ESTADO_REGISTRO] = <ID_ESTADO_REGISTRO, [dbo].[EST_REGISTRO],>
	,[ESP_ESPECIALIDAD2] = @Especialidad2Id
	,[ESP_ESPECIALIDAD3] = @Especialidad3Id
WHERE [ID_AGENDA_NUM] = @AgendaId
";
            _connection.Execute(Qry, dto, _transaction);
        }

        public void Delete(int id)
        {
            // The id is formatted with the invariant culture; only the agenda row is deleted, its
            // schemes are not touched here.
            var Qry = @"DELETE FROM [dbo].[AGENDA_EFECTORES] WHERE [ID_AGENDA_NUM] = " + id.ToString(CultureInfo.InvariantCulture);
            _connection.Execute(Qry, null, _transaction);
        }
    }
}
