/*
 * Implements ICustomReglas as a do-nothing rule set: no rule is produced, no restriction applies,
 * and the counter methods change nothing. Callers can use it wherever no company-specific rules
 * exist.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.CustomComponents.Turnos
{
    public class NoCustomReglas : ICustomReglas
    {
        public Regla ProcesaRegla(Cobertura cobertura, DateTime puntero, AgendaEsquemaDia esquema, IEnumerable<Cita> citasAca, IEnumerable<Regla> reglasEsteEsquema, IEnumerable<Receso> recesos)
        {
            return null;
        }


        /// <summary>
        /// Returns null rather than an empty sequence, so callers must check for null before
        /// enumerating.
        /// </summary>
        public IEnumerable<Regla> RestriccionTurno(DateTime fechaDesde, DateTime fechaHasta, string empresaID, string sedeID ,int? coberturaID, bool soloAgotadas)
        {
            return null;
        }


        public bool ChequearAplicaRestriccionTurno(Regla regla, DateTime fechaTurno, string empresaId, string sedeId, int? coberturaID, IEnumerable<int> especialidades, IEnumerable<string> prestaciones)
        {
            return false;
        }

        public void InsertCitaRestriccion(int idRegla, int idPeriodo, int idCIta)
        {
        }

        public void EliminarCitaDeContadorRestricciones(int idCita)
        {
        }
    }
}
