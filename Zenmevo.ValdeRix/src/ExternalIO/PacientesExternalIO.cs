/*
 * Contract for patient access in the external system. It offers searching and coverage lookup by
 * document type and number, lookup by CitaID, fetch by external id, insert and update.
 */
using System.Collections.Generic;
using System.Data;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ExternalIO
{
  public abstract class PacientesExternalIO : BaseExternalIO
  {
    public PacientesExternalIO(IDbConnection connection) : base(connection)
    {
    }

    public abstract IEnumerable<ExternalPatient> SearchPacienteByDoc(string tipoDoc, string nroDoc);
    public abstract IEnumerable<CoberturaPaciente> GetCoberturasByDoc(string tipoDoc, string nroDoc);
    public abstract Paciente GetPacienteByCita(string CitaID);
    /// <summary>
    /// The id is typed object, so each implementation can accept its own key type.
    /// </summary>
    public abstract ExternalPatient Get(object ExternalID);
    public abstract int InsertPaciente(ExternalPatient paciente);
    public abstract void UpdatePaciente(ExternalPatient paciente);
  }
}
