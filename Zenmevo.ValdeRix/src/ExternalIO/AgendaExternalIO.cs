/*
 * Declares what a concrete adapter must provide against an external database. It covers inserting,
 * updating and deleting Esquema and Receso records, each scoped to an Empresa. It also covers
 * querying the recesses of one agendable, sede and especialidad within a date range. The
 * connection is stored by BaseExternalIO.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO
{
  public abstract class AgendaExternalIO : BaseExternalIO
  {
    public AgendaExternalIO(IDbConnection connection) : base(connection)
    {
    }

    public abstract void EsquemaInsert(IExternalAgenda agenda, Empresa empresa) ;

    public abstract void EsquemaUpdate(IExternalAgenda agenda, Empresa empresa);

    public abstract void EsquemaDelete(IExternalAgenda agenda, Empresa empresa);

    public abstract void RecesoInsert(IExternalReceso receso, Empresa empresa);

    /// <summary>
    /// The new date bounds arrive as separate arguments beside the receso object rather than inside
    /// it.
    /// </summary>
    public abstract void RecesoUpdate(IExternalReceso receso, DateTime desdeNew, DateTime hastaNew, Empresa empresa);

    public abstract void RecesoDelete(IExternalReceso receso, Empresa empresa);

    public abstract IEnumerable<IExternalReceso> GetRecesos(object AgendableExternalID, object sedeID, object especialidadID, DateTime dateFrom, DateTime dateTo);
  }
}
