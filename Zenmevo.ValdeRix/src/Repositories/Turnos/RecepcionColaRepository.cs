/*
 * Fetches, inserts and re-states RecepcionColaItem records by forwarding each call to a
 * RecepcionColaIO. Each method builds its own IO from the context's current connection and
 * transaction. No IO instance is kept between calls, and each operation joins whatever transaction
 * the context holds at that moment. The repository adds no checks or mapping of its own, so
 * validation rests with callers or the IO.
 */
using Zenmevo.ValdeRix.Services;
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.IO.Turnos;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
    public class RecepcionColaRepository : ServiceWithDbContext
    {
        public RecepcionColaRepository(DBContext dBContext) : base(dBContext)
        {
        }

        public RecepcionColaItem Get(int id)
        {
            RecepcionColaIO recepcionSectorTipoCitaIO = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            // Get and GetByCitaHistorico always pass false as the IO's second argument. GetByCita
            // lets the caller set that argument through useCollate, which defaults to false.
            return recepcionSectorTipoCitaIO.Get(id, false);
        }

        public IEnumerable<RecepcionColaItem> GetByCita(int IdCita, bool useCollate = false)
        {
            RecepcionColaIO recepcionSectorTipoCitaIO = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            return recepcionSectorTipoCitaIO.GetByCita(IdCita, useCollate);
        }

        public IEnumerable<RecepcionColaItem> GetByCitaHistorico(int IdCita)
        {
            RecepcionColaIO recepcionSectorTipoCitaIO = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            return recepcionSectorTipoCitaIO.GetByCitaHistorico(IdCita, false);
        }

        public IEnumerable<RecepcionColaItem> GetColas(
            int? idSede = null
            , IEnumerable<string> estados = null
            , int? idRecepcion = null
            , int? idPaciente = null
            , DateTime? desde = null
            , DateTime? hasta = null)
        {
            RecepcionColaIO recepcionSectorTipoCitaIO = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            // All six filters are forwarded unchanged and in the same order, and any filter left
            // at its default reaches the IO as null.
            return recepcionSectorTipoCitaIO.GetColas(
                idSede
                , estados
                , idRecepcion
                , idPaciente
                , desde
                , hasta
                );
        }

        public RecepcionColaItem InsertNuevoTurno(RecepcionColaItem item)
        {
            RecepcionColaIO recepcionSectorTipoCitaIO = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            return recepcionSectorTipoCitaIO.InsertNuevoTurno(item);
        }

        public void UpdateEstado(RecepcionColaItem item)
        {
            RecepcionColaIO recepcionSectorTipoCitaIO = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            recepcionSectorTipoCitaIO.UpdateEstado(item);
        }
    }
}
