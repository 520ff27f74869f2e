/*
 * Reads and writes schedule rows in the Esquemas_Efectores table, mapping its column names onto
 * Esquema properties. All reads go through GetFiltered, which builds a WHERE clause from whichever
 * optional filters have values; Get and GetByAgenda are shortcuts over it. Insert and Update turn
 * each TimeSpan into a DateTime before writing it, and Delete ends a row's validity instead of
 * removing the row.
 */
using Dapper;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.Webfeel.IO
{
    public class EsquemaIO : IO
    {
        public EsquemaIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        /// <summary>
        /// Single throws when no row has this ID, so a missing schedule surfaces as an exception
        /// rather than null.
        /// </summary>
        public Esquema Get(int esquemaId)
        {
            return GetFiltered(esquemaId).Single();
        }

        public IEnumerable<Esquema> GetByAgenda(
            int agendaId,
            DateTime? desde = null,
            DateTime? hasta = null)
        {
            return GetFiltered(
                agendaId: agendaId,
                desde: desde,
                hasta: hasta);
        }

        /// <summary>
        /// A filter left null adds no condition, so calling this with no arguments returns the
        /// whole table. The conditions are joined with AND; only fixed condition text goes into the
        /// SQL string, and every value is passed as a parameter.
        /// </summary>
        public IEnumerable<Esquema> GetFiltered(
            int? esquemaId = null,
            int? agendaId = null,
            DateTime? desde = null,
            DateTime? hasta = null,
            int? diaSem = null,
            TimeSpan? horaDesde = null,
            TimeSpan? horaHasta = null,
            int? FormaAtencion = null)
        {
            var condiciones = new List<string>();

            if (esquemaId.HasValue)
            {
                condiciones.Add("ID_ESE_NUM = @esquemaId");
            }

            if (agendaId.HasValue)
            {
                condiciones.Add("AGE_AGENDA_NUM = @agendaId");
            }
            // desde and hasta keep rows whose validity period overlaps the requested range, with a
            // null VIGENCIA bound treated as open: with only desde set, a row that ended before
            // desde is dropped, while a row with no end date is kept.
            if (desde.HasValue)
            {
                condiciones.Add("(VIGENCIA_HASTA_F IS NULL OR VIGENCIA_HASTA_F >= @desde)");
            }
            if (hasta.HasValue)
            {
                condiciones.Add("(VIGENCIA_DESDE_F IS NULL OR VIGENCIA_DESDE_F <= @hasta)");
            }
            if (diaSem.HasValue)
            {
                condiciones.Add("DIA_N = @diaSem");
            }
            // Applies the same overlap test to time of day after casting the stored times to
            // TIME(0): a row from 08:00 to 12:00 matches horaDesde 11:00 with horaHasta 14:00, but
            // not horaDesde 12:30.
            if (horaDesde.HasValue)
            {
                condiciones.Add("CAST(HORA_HASTA_H AS TIME(0)) >= @horaDesde");
            }
            if (horaHasta.HasValue)
            {
                condiciones.Add("CAST(HORA_DESDE_H AS TIME(0)) <= @horaHasta");
            }
            if (FormaAtencion.HasValue)
            {
                condiciones.Add("FormaAtencion = @FormaAtencion");
            }

            // Columns are aliased to Esquema property names so Dapper can map them, and rows come
            // ordered by weekday, then start time, then end of validity.
            string sql = $@"
SET DATEFIRST 7 
SELECT
    ID_ESE_NUM ID,
    AGE_AGENDA_NUM AgendaID,
	DIA_N DiaSemana,
	FRECUENCIA_N Frecuencia,
	ID_ESPACIO_FISICO_NUM EspacioFisicoID,
    CAST(HORA_DESDE_H AS TIME(0)) HoraDesde,
    CAST(HORA_HASTA_H AS TIME(0)) HoraHasta,
    VIGENCIA_DESDE_F DateFrom,
    VIGENCIA_HASTA_F DateTo,
    Sobreturnos,
	ConsDesde HoraFromConsultorio,
	ConsHasta HoraToConsultorio,
	FormaAtencion
FROM Esquemas_Efectores
{(condiciones.Count > 0 ? "WHERE " + String.Join("\r\n AND ", condiciones) : "")}
ORDER BY 
	DIA_N, 
	HORA_DESDE_H, 
	DateTo
";

            return DapperIO.Query<Esquema>(_connection, sql,
                new { esquemaId, agendaId, desde, hasta, diaSem, horaDesde, horaHasta, FormaAtencion }, _transaction);
        }

        /// <summary>
        /// Writes a new row in state 'A' with ANULAR_TERMINADOS_EN cleared, and returns the same
        /// object with ID set from SCOPE_IDENTITY.
        /// </summary>
        public Esquema Insert(Esquema esquema)
        {
            const string sql = @"
INSERT INTO Esquemas_Efectores
(
      AGE_AGENDA_NUM
    , DIA_N, HORA_DESDE_H
    , HORA_HASTA_H
    , ANULAR_TERMINADOS_EN
    , ID_ESPACIO_FISICO_NUM
    , ID_ESTADO_REGISTRO
    , VIGENCIA_DESDE_F
    , VIGENCIA_HASTA_F
    , FRECUENCIA_N
    , Sobreturnos
    , ConsDesde
    , ConsHasta
	, FormaAtencion
)
VALUES
(
      @age_agenda_num
    , @dia_n
    , @hora_desde_h
    , @hora_hasta_h
    , null
    , @id_espacio_fisico_num
    , 'A'
    , @vigencia_desde_f
    , @vigencia_hasta_f
    , @frecuencia_n
    , @sobreturnos
    , @consDesde
    , @consHasta
	, @FormaAtencion
)

SELECT SCOPE_IDENTITY()
";

            // Only the Hours, Minutes and Seconds of each TimeSpan are kept, placed on a fixed
            // base day: 08:30:15.500 is stored as 08:30:15, and the Days part of a TimeSpan longer
            // than 24 hours is dropped. If no row comes back, FirstOrDefault leaves the ID at 0.
            int id = DapperIO.Query<int>(_connection, sql,
                            new
                            {
                                age_agenda_num = esquema.AgendaID,
                                dia_n = esquema.DiaSemana,
                                hora_desde_h = new DateTime(1900, 1, 1, esquema.HoraDesde.Hours, esquema.HoraDesde.Minutes, esquema.HoraDesde.Seconds),
                                hora_hasta_h = new DateTime(1900, 1, 1, esquema.HoraHasta.Hours, esquema.HoraHasta.Minutes, esquema.HoraHasta.Seconds),
                                id_espacio_fisico_num = esquema.EspacioFisicoID,
                                vigencia_desde_f = esquema.DateFrom,
                                vigencia_hasta_f = esquema.DateTo,
                                frecuencia_n = esquema.Frecuencia,
                                sobreturnos = esquema.Sobreturnos,
                                consDesde = esquema.HoraFromConsultorio,
                                consHasta = esquema.HoraToConsultorio,
								FormaAtencion = esquema.FormaAtencion
                            },
                            _transaction).FirstOrDefault();

            esquema.ID = id;
            return esquema;
        }

        /// <summary>
        /// Rewrites every column except AGE_AGENDA_NUM, so this cannot move a schedule to another
        /// agenda. It also puts the row back into state 'A', clears ANULAR_TERMINADOS_EN, and
        /// truncates times to whole seconds the same way Insert does.
        /// </summary>
        public void Update(Esquema esquema)
        {
            const string sql = @"
UPDATE Esquemas_Efectores Set 
	DIA_N = @dia_n 
	, HORA_DESDE_H = @hora_desde_h 
	, HORA_HASTA_H = @hora_hasta_h 
	, ANULAR_TERMINADOS_EN = null 
	, ID_ESPACIO_FISICO_NUM = @id_espacio_fisico_num 
	, ID_ESTADO_REGISTRO = 'A' 
	, VIGENCIA_DESDE_F = @vigencia_desde_f 
	, VIGENCIA_HASTA_F = @vigencia_hasta_f 
	, FRECUENCIA_N = @frecuencia_n 
	, Sobreturnos = @Sobreturnos
	, ConsDesde = @ConsDesde
	, ConsHasta = @ConsHasta
	, FormaAtencion = @FormaAtencion
WHERE
	ID_ESE_NUM = @id_ese_num
";

            DapperIO.Execute(_connection, sql,
                            new
                            {
                                id_ese_num = esquema.ID,
                                dia_n = esquema.DiaSemana,
                                hora_desde_h = new DateTime(1900, 1, 1, esquema.HoraDesde.Hours, esquema.HoraDesde.Minutes, esquema.HoraDesde.Seconds),
                                hora_hasta_h = new DateTime(1900, 1, 1, esquema.HoraHasta.Hours, esquema.HoraHasta.Minutes, esquema.HoraHasta.Seconds),
                                id_espacio_fisico_num = esquema.EspacioFisicoID,
                                vigencia_desde_f = esquema.DateFrom,
                                vigencia_hasta_f = esquema.DateTo,
                                frecuencia_n = esquema.Frecuencia,
                                sobreturnos = esquema.Sobreturnos,
                                consDesde = esquema.HoraFromConsultorio,
                                consHasta = esquema.HoraToConsultorio,
								FormaAtencion = esquema.FormaAtencion
                            },
                            _transaction);
        }

        /// <summary>
        /// Ends a schedule's validity instead of removing the row, so GetFiltered calls with a
        /// desde later than that day no longer return it.
        /// </summary>
        public void Delete(int esquemaID, DateTime? hasta = null)
        {
            // Drops the time part of the date, and uses yesterday when no date is given, so by
            // default the row is no longer valid from today on.
            hasta = hasta?.Date ?? DateTime.Today.AddDays(-1);
            var sql = @"
UPDATE Esquemas_Efectores SET 
	VIGENCIA_HASTA_F = @hasta
WHERE 
	ID_ESE_NUM = @ID
";
            DapperIO.Query(_connection, sql,
                        new { hasta = hasta, ID = esquemaID },
                        _transaction);
        }
    }
}
