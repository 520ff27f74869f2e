/*
 * Contract for appointment operations in the external system: assign, cancel and confirm a turno
 * for an Empresa, and list a patient's turnos by external id.
 */
using System.Collections.Generic;
using System.Data;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.ValdeRix.ExternalIO
{
  public abstract class TurnosExternalIO : BaseExternalIO
  {
    public TurnosExternalIO(IDbConnection connection) : base(connection)
    {
    }

    public abstract ExternalTurno AsignarTurno(ExternalTurno turno, Empresa empresa);
    public abstract void CancelarTurno(ExternalTurno turno, Empresa empresa);
    /// <summary>
    /// Besides the external connection held by the base class, it receives the caller's Webfeel
    /// connection and transaction together with the queue item being processed.
    /// </summary>
    public abstract void ConfirmarTurno(ExternalTurno turno, bool traeEstudios, string condIVA, string idControlFinanciador, Empresa empresa, IDbConnection webFeelConn, IDbTransaction webFeelTransaction, RecepcionColaItem item, string prestacionID);
    public abstract IEnumerable<ExternalTurno> GetTurnosPaciente(string pacienteExternalID);
  }
}
