/*
 * Sends schedule and break changes for one company to that company's external database. Each write
 * override first calls Util.CheckConnectionString and returns without doing anything when it
 * reports true. Otherwise it asks the ExternalIOFactory for a connection tied to the given
 * Empresa, wraps it in an AgendaSGHIO, and passes on the item cast to its SGH-specific type. The
 * connection is disposed at the end of each call, so no connection is kept between calls. Reading
 * breaks through GetRecesos yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.Models;
using static System.Net.Mime.MediaTypeNames;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class AgendaSGHExternalIO : AgendaExternalIO
    {
        /// <summary>
        /// The connection given here only goes to the base class; the overrides below never use it
        /// and open their own per-company connection instead.
        /// </summary>
        public AgendaSGHExternalIO(IDbConnection connection) : base(connection)
        {
        }

        public override void EsquemaInsert(IExternalAgenda agenda, Empresa empresa)
        {
            if (Util.CheckConnectionString(empresa))
                return;
            using (var connection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                AgendaSGHIO agenda_io = new AgendaSGHIO(connection);
                // The cast needs a MedicosHorariosSGH; any other IExternalAgenda implementation
                // throws InvalidCastException before AgendaSGHIO is called, so nothing is written.
                agenda_io.EsquemaInsert((MedicosHorariosSGH)agenda);
            }
        
        }

        public override void EsquemaUpdate(IExternalAgenda agenda, Empresa empresa)
        {
            if (Util.CheckConnectionString(empresa))
                return;
            using (var connection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                AgendaSGHIO agenda_io = new AgendaSGHIO(connection);
                agenda_io.EsquemaUpdate((MedicosHorariosSGH)agenda);
            }

        }

        public override void EsquemaDelete(IExternalAgenda agenda, Empresa empresa)
        {
            if (Util.CheckConnectionString(empresa))
                return;
            using (var connection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                AgendaSGHIO agenda_io = new AgendaSGHIO(connection);
                agenda_io.EsquemaDelete((MedicosHorariosSGH)agenda);
            }
        }

        public override void RecesoInsert(IExternalReceso receso, Empresa empresa)
        {
            if (Util.CheckConnectionString(empresa))
                return;
            using (var connection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                AgendaSGHIO agenda_io = new AgendaSGHIO(connection);
                // Same rule for breaks: the receso must be a MedicosRestriccionesSGH, or the cast
                // throws before any write.
                agenda_io.RecesoInsert((MedicosRestriccionesSGH)receso);
            }
        }

        public override void RecesoUpdate(IExternalReceso receso, DateTime desdeNew, DateTime hastaNew, Empresa empresa)
        {
            if (Util.CheckConnectionString(empresa))
                return;
            using (var connection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                AgendaSGHIO agenda_io = new AgendaSGHIO(connection);
                agenda_io.RecesoUpdate((MedicosRestriccionesSGH)receso, desdeNew, hastaNew);
            }
        }

        public override void RecesoDelete(IExternalReceso receso, Empresa empresa)
        {
            if (Util.CheckConnectionString(empresa))
                return;
            using (var connection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
            {
                AgendaSGHIO agenda_io = new AgendaSGHIO(connection);
                agenda_io.RecesoDelete((MedicosRestriccionesSGH)receso);
            }
        }

        public override IEnumerable<IExternalReceso> GetRecesos(object AgendableExternalID, object sedeID, object especialidadID, DateTime dateFrom, DateTime dateTo)
        {
            // Every argument is ignored; callers always get an empty list, never null.
            return new List<ExternalReceso>() { };
        }


    }
}
