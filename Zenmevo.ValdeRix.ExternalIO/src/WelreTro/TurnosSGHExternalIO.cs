/*
 * Routes appointment operations for a company to SGH storage. Assign and cancel stop early when
 * the company has no connection string, otherwise open a per-call external connection, cast the
 * ExternalTurno to TurnoSGH and hand it to TurnosSGHIO. Confirming creates a bono from the
 * appointment through BonoSGHService on this instance's connection and stores the bono's CodNum on
 * the cita through the caller's Webfeel connection.
 */
using Zenmevo.ValdeRix;
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class TurnosSGHExternalIO : TurnosExternalIO
    {

        public TurnosSGHExternalIO(IDbConnection connection)
                : base(connection)
        {
        }

        public override ExternalTurno AsignarTurno(ExternalTurno turno, Empresa empresa)
        {

            // CheckConnectionString returns true when the connection string is missing, so null is
            // returned and nothing is written.
            if (Util.CheckConnectionString(empresa)) return null;

            // The using declaration disposes the connection when the method returns, after Asignar
            // has finished.
            using var conn = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa);

            var _existingTurnoID = new TurnosSGHIO(conn);

            // A direct cast: any ExternalTurno that is not a TurnoSGH throws InvalidCastException.
            var _turno = (TurnoSGH)turno;

            _existingTurnoID.Asignar(_turno);

            // Returns the same object that was passed in, after Asignar has run on it.
            return _turno;
        }

        public override void CancelarTurno(ExternalTurno turno, Empresa empresa)
        {
            if (Util.CheckConnectionString(empresa)) return;


            using var conn = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa);

            var _existingTurnoID = new TurnosSGHIO(conn);

            var _turno = (TurnoSGH)turno;

            _existingTurnoID.Cancelar(_turno);

        }

        public override void ConfirmarTurno(ExternalTurno turno, bool traeEstudios, string condIVA, string idControlFinanciador
            , Empresa empresa, IDbConnection webFeelConn, IDbTransaction webFeelTransaction = null, RecepcionColaItem item = null, string prestacionID = null)
        {

            if (Util.CheckConnectionString(empresa)) return;

            // The ticket text is the item's letter followed by its order number, e.g. Letra "A"
            // and NroOrden 12 give "A12". This call uses this.Connection, not a company
            // connection.
            IExternalBono newBono = new BonoSGHService(this.Connection).EnviarBonoFromCita(turno, condIVA, idControlFinanciador, (item.Letra + item.NroOrden.ToString()), "4099", empresa);

            // GetValueOrDefault turns a missing IdCita into 0; the update runs on webFeelConn,
            // inside webFeelTransaction when one is given.
            new DWCitasIO(webFeelConn, webFeelTransaction).Update(item.IdCita.GetValueOrDefault(), newBono.CodNum, null, null, null, null, null);

        }


        public override IEnumerable<ExternalTurno> GetTurnosPaciente(string pacienteExternalID)
        {
            // Unlike the other operations, this reads through the instance's own Connection and
            // performs no company check.
            var flags = new TurnosSGHIO(Connection);
            return flags.GetTurnosPaciente(pacienteExternalID);
            
        }
    }
}
