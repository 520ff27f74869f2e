/*
 * Contract for scheduling rules. Implementations evaluate a rule for one slot against the day's
 * schema, its appointments, rules and breaks, look up and check restrictions by date range,
 * company, site and coverage, and record or drop appointments per restriction period.
 */
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.ValdeRix.CustomComponents.Turnos
{
    public interface ICustomReglas
    {
        Regla ProcesaRegla(Cobertura cobertura, DateTime puntero, AgendaEsquemaDia esquema, IEnumerable<Cita> citasAca, IEnumerable<Regla> reglasEsteEsquema, IEnumerable<Receso> recesos);
        /// <summary>
        /// coberturaID is nullable, so the lookup can be made without a coverage value.
        /// </summary>
        IEnumerable<Regla> RestriccionTurno(DateTime fechaDesde, DateTime fechaHasta, string empresaID, string sedeID, int? coberturaID, bool soloAgotadas);
        bool ChequearAplicaRestriccionTurno(Regla regla, DateTime fechaTurno, string empresaId, string sedeId, int? coberturaID, IEnumerable<int> especialidades, IEnumerable<string> prestaciones);
        void InsertCitaRestriccion(int idRegla, int idPeriodo, int idCita);
        void EliminarCitaDeContadorRestricciones(int idCita);
    }
}
