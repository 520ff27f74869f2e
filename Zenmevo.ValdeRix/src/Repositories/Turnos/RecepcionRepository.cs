/*
 * Looks up EspacioFisico entries by forwarding optional sede, recepción, sector, day and time
 * filters to an EspacioFisicoIO built per call from the context's connection and transaction.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
    public class RecepcionRepository : ServiceWithDbContext
    {
        public RecepcionRepository(DBContext dBContext) : base(dBContext)
        {
        }

        public IEnumerable<EspacioFisico> GetSedesRecepcionesPuestos(int? idSede = null, int? idRecepcion = null, int? idSector = null, String diaConsulta = null, String horarioConsulta = null)
        {
            EspacioFisicoIO espacioFisicoIO = new EspacioFisicoIO(_dbContext.Connection, _dbContext.Transaction);
            // The day and time filters stay strings and pass through unparsed, so their format is
            // whatever the IO expects.
            return espacioFisicoIO.GetSedesRecepcionesPuestos(idSede, idRecepcion, idSector, diaConsulta, horarioConsulta);
        }
    }
}
