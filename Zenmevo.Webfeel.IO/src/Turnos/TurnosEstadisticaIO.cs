/*
 * Counts appointments in states 'T' and 'N' within a date range, grouped by state and optionally
 * by sede, agendable and recess motive. For each appointment, one SQL statement checks whether a
 * scheme covers its slot, whether a recess for any of the agenda's three specialties covers it,
 * and whether it falls on a holiday. getClausulaWhereReprogramacion supplies the filters, and the
 * C# code turns the resulting flags into a Motivo per group.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.Estadisticas;
using Zenmevo.Webfeel.IO;

namespace Zenmevo.Webfeel.IO.Turnos
{
    public class TurnosEstadisticaIO : IO
    {
        public TurnosEstadisticaIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction)
        { }

        /// <summary>
        /// Every @ parameter, including the switches AgrupSede, AgrupAgendable and AgrupMotivo, is
        /// bound from parametros by name. When a switch is not 1, its column becomes 0 or null for
        /// all rows, so they collapse into one group. Each of the three recess joins checks one
        /// specialty slot: a recess with a null specialty or sede matches any, and its start and
        /// end, built from date plus hour and minute, must surround the appointment. The motive is
        /// the first non-null found in slot order.
        /// </summary>
        public async Task<IEnumerable<Reprogramacion>> GetEstadisticaReprogramacion( ReprogramacionParametros parametros)
        {
            if (parametros == null)
                throw new ArgumentNullException(nameof(parametros));

            // A scheme counts only if it is on the appointment's weekday, contains its hour, is
            // valid on its date, and the hour sits on a frequency multiple from the scheme start,
            // unless SOBRETURNO_SN is 'S'. Example: start 08:00 and frequency 15. For 08:30,
            // datediff gives -30 and the remainder is 0, so it matches. For 08:20, -20 % 15 is -5,
            // so it does not.
            string sql = @"
--declare @AgrupSede bit = 1
--declare @AgrupAgendable bit = 1
--declare @AgrupMotivo bit = 1
--
--declare @Desde datetime = '2018-01-01'
--declare @Hasta datetime = '2018-12-31'
--
--declare @SedeID int = 387126
--declare @AgendableID int = null --2057175

select 
cantidades.* 
, MOTIVOS.DESCRIPCION	RecesoMotivoDescrip
, p.fulltextsearch AgendableDescrip
, s.Descripcion SedeDescrip
from 
(
	select 
	count(*) Cantidad, Estado as CitaEstado, HayEsquema, HayReceso, IDFeriado, Receso_Motivo AS RecesoMotivo
	, SedeID , AgendableID --,isnull(Receso_Motivo, motivo_can) motivo
	from 
	(
		select 

		-- motivo de cancelacion de la cita
		--motivo_can = (
		--	select top 1 MOT_MOTIVO 
		--	from HIST_ESTADOS_CITA 
		--	where CIT_CITA_NUM = CITAS.ID_CITA_NUM
		--	order by ID_CAMBIO_NUM desc
		--	) 

		Citas.ESC_ESTADO_CITA		Estado

		, case when @AgrupSede = 1 then ae.ID_SEDE_NUM else 0 end SedeID
		, case when @AgrupAgendable = 1 then ae.EFE_EFECTOR_NUM else 0 end AgendableID

		-- esquema
		, case when ee.ID_ESE_NUM is null then 0 else 1 end	HayEsquema

		 --Datos de los recesos
		,case when isnull(Recesos.ID_Receso_NUM, isnull(Recesos2.ID_Receso_NUM, Recesos3.ID_Receso_NUM)) is null then 0 else 1 end 
		AS HayReceso
		 --motivo del receso
		,case when @AgrupMotivo = 1 then isnull(Recesos.MOT_MOTIVO, isnull(Recesos2.MOT_MOTIVO, Recesos3.MOT_MOTIVO)) else null end
		AS Receso_Motivo
		-- feriados
		,f.ID_Feriado	IDFeriado

		from citas
		LEFT JOIN [AGENDA_EFECTORES] ae 
		ON CITAS.ID_AGENDA_NUM = ae.ID_AGENDA_NUM 

		-- verificar esquema
		LEFT JOIN Esquemas_efectores ee 
		on ee.ID_ESE_NUM = (
			SELECT TOP 1 e.ID_ESE_NUM FROM esquemas_efectores e
			WHERE e.AGE_AGENDA_NUM = ae.id_agenda_num 
			AND DATEPART (DW , CITAS.FECHA_F) = e.DIA_N 
			AND CITAS.HORA_H between e.HORA_DESDE_H AND e.HORA_HASTA_H
			AND (e.[VIGENCIA_HASTA_F] IS NULL OR e.[VIGENCIA_HASTA_F] >= CITAS.FECHA_F)
			AND (e.[VIGENCIA_DESDE_F] IS NULL OR e.[VIGENCIA_DESDE_F] <= CITAS.FECHA_F)
			-- Verificar que los horarios sean múltiplos de la frecuencia
			And ((datediff(mi, CITAS.HORA_H, e.HORA_DESDE_H) % isNull(e.FRECUENCIA_N, ae.FRECUENCIA_N)) = 0 Or CITAS.SOBRETURNO_SN = 'S')
			ORDER BY ID_ESE_NUM DESC	-- Tomamos el mas nuevo si es que cargaron superpuestos
		)
		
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

		where esc_estado_cita in ('T','N')
		and " + getClausulaWhereReprogramacion(parametros) + @"

	--	order by id_cita_num desc
	) citas
	group by 
	Estado, HayEsquema, HayReceso, IDFeriado,  Receso_Motivo
	, SedeID, AgendableID --isnull(Receso_Motivo, motivo_can), 
) cantidades

left join motivos
on cantidades.RecesoMotivo = motivos.ID_MOTIVO
left join sedes s on s.id_sede_num = cantidades.SedeID
left join entityrole er on er.entroleID = cantidades.AgendableID
left join person p on p.EntityID = er.EntityID
";

            // Dapper buffers QueryAsync results by default, so the items changed in the loop are
            // the same objects that are returned.
            var result = await _connection.QueryAsync<Reprogramacion>( sql, parametros, _transaction).ConfigureAwait(false);

            // determinar motivo de REPROGRAMACION
            foreach (var item in result)
            {
                // The order sets precedence: a holiday comes first, then a scheme with no recess
                // gives AGENDA, and everything else gives AGENDABLE. Example: HayEsquema 1,
                // HayReceso 1 and no holiday gives AGENDABLE.
                if (item.IDFeriado > 0)
                    item.Motivo = MotivoRepro.FERIADO;
                else if (item.HayEsquema == 1 && item.HayReceso == 0)
                    item.Motivo = MotivoRepro.AGENDA;
                else
                    item.Motivo = MotivoRepro.AGENDABLE;
            }
            

            return result;
        }

        /// <summary>
        /// The two date bounds are always included, so the fragment is never empty, which matters
        /// because the main query inserts it right after "and". The Empresas filter is skipped when
        /// the list is null or contains "*".
        /// </summary>
        static string getClausulaWhereReprogramacion(ReprogramacionParametros parametros)
        {
            var whereParams = new List<string>() { "CITAS.FECHA_F >= @Desde", "CITAS.FECHA_F <= @Hasta" };

            // filtro por empresa
            if (parametros.Empresas != null && !parametros.Empresas.ToList().Contains("*"))
            {
                // Dapper expands @Empresas into one parameter per element and adds the
                // parentheses itself, which is why none are written here.
                whereParams.Add(@"
				-- chequeamos exista en las sedes de esa empresa
				ae.ID_SEDE_NUM In (
					 Select EntityRole.EntRoleID from EntityRelation 
                     Inner Join EntityRole on EntityRelation.EntityRelatedID = EntityRole.EntityID and EntityRelation.RolRelatedID = 994 and EntityRelation.RolID = 995
                     Where EntityRelation.EntityID in @Empresas
                )");
            }

            // filtro por sede
            if (parametros.SedeID.HasValue)
                whereParams.Add("ae.ID_SEDE_NUM = @SedeID");

            // filtro por x efector
            if (parametros.AgendableID.HasValue)
                whereParams.Add(@"ae.EFE_EFECTOR_NUM = @AgendableID");

            // Predicates are joined with a line break before each AND, so each one sits on its own
            // line of the query.
            return string.Join("\r\nAND ", whereParams);
        }
    }
}
