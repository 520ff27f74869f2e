/*
 * Forwards appointment-restriction queries and updates to RestriccionTurnoIO, passing arguments
 * through unchanged. Each method builds a fresh IO object over the one connection given at
 * construction, and no transaction is passed, so these calls run outside any transaction the
 * caller may hold.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    class RestriccionTurnoServices
    {
        protected IDbConnection _webfeelConnection;

        public RestriccionTurnoServices(IDbConnection webfeelConnection)
        {
            _webfeelConnection = webfeelConnection;
        }

        public IEnumerable<RestriccionTurno> ObtenerTurnosRestriccion(DateTime fechaDesde, DateTime fechaHasta, string empresaID, string sedeId, int? coberturaID, bool soloAgotadas)
        {
            RestriccionTurnoIO io = new RestriccionTurnoIO(_webfeelConnection);
            return io.GetRestriccionesTurnos(fechaDesde, fechaHasta, empresaID, sedeId, coberturaID, soloAgotadas);
        }

        /// <summary>
        /// Records an appointment against a rule and period; EliminarCitaDeContadorRestricciones
        /// removes it by appointment id alone.
        /// </summary>
        public void InsertarCitaRestriccion(int idRegla, int idPeriodo, int idCIta)
        {
            RestriccionTurnoIO io = new RestriccionTurnoIO(_webfeelConnection);
            io.InsertarRestriccionCita(idRegla, idPeriodo, idCIta);
        }

        public void EliminarCitaDeContadorRestricciones(int idCIta)
        {
            RestriccionTurnoIO io = new RestriccionTurnoIO(_webfeelConnection);
            io.EliminarCitaDeContadorRestricciones(idCIta);
        }

    }
}
