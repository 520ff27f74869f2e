/*
 * Reads, adds, changes and removes Feriado records through one FeriadoIO that shares the context's
 * connection and transaction. Insert and Update refuse a second record on a date that is already
 * taken, while Get and Delete pass straight through.
 */
using Dapper;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
    public class FeriadosRepository : ServiceWithDbContext
    {
        readonly FeriadoIO feriadoIO = null;

        public FeriadosRepository(DBContext dBContext) : base(dBContext)
        {
            // Built once, so the IO stays bound to the connection and transaction the context held
            // at construction time.
            this.feriadoIO = new FeriadoIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public IEnumerable<Feriado> Get(int? Id = null, DateTime? Desde = null, DateTime? Hasta = null)
        {
            return feriadoIO.Get(Id, Desde, Hasta);
        }

        public Feriado Insert(Feriado feriado)
        {
            try
            {
                // With Desde and Hasta both set to Fecha, the query finds any record already on
                // that date; only the first match is checked.
                var ficha = feriadoIO.Get(null, feriado.Fecha, feriado.Fecha).FirstOrDefault();
                if (ficha != null)
                    throw new BusinessException(Textos.FechaFeriadoYaRegistrada + feriado.Fecha.ToString("dd/MM/yyyy"));
                return feriadoIO.Insert(feriado);
            }
            catch (Exception ex)
            {
                // Every failure, including the duplicate-date one above, is rethrown as a new
                // BusinessException that carries only the message text.
                throw new BusinessException(ex.Message);
            }
        }

        public Feriado Update(Feriado feriado)
        {
            try
            {
                var ficha = feriadoIO.Get(null, feriado.Fecha, feriado.Fecha).FirstOrDefault();
                // A match with the same Id is the record being edited, so an edit that keeps its
                // date (Id 5 still on 10/03) is allowed.
                if (ficha != null && feriado.Id != ficha.Id)
                    throw new BusinessException(Textos.FechaFeriadoYaRegistrada + feriado.Fecha.ToString("dd/MM/yyyy"));
                return feriadoIO.Update(feriado);
            }
            catch (Exception ex)
            {
                throw new BusinessException(ex.Message);
            }
        }

        public void Delete(Feriado feriado)
        {
            feriadoIO.Delete(feriado);
        }
    }
}
