/*
 * Exposes Esquema reads, filtered queries, insert, update and delete by delegating each call to
 * one EsquemaIO created in the constructor. That IO is given the context's Connection and
 * Transaction as they are at construction, so every later call uses those values rather than
 * whatever the context holds at call time.
 */
using Zenmevo.ValdeRix.Services;
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EsquemaRepository : ServiceWithDbContext
    {
        /// <summary>
        /// private protected makes this visible only to subclasses declared in the same assembly.
        /// </summary>
        private protected readonly EsquemaIO esquemaIO;

        public EsquemaRepository(DBContext dBContext) : base(dBContext)
        {
            esquemaIO = new EsquemaIO(dBContext.Connection, dBContext.Transaction);
        }

        public Esquema Get(int esquemaID)
        {
            return esquemaIO.Get(esquemaID);
        }

        public IEnumerable<Esquema> GetByAgenda(int agenda, DateTime? desde = null, DateTime? hasta = null)
        {
            return esquemaIO.GetByAgenda(agenda, desde, hasta);
        }


        /// <summary>
        /// Every filter is optional, and null values are forwarded as is, so their meaning is
        /// decided by EsquemaIO.GetFiltered.
        /// </summary>
        public IEnumerable<Esquema> GetFiltered(int? esquemaId = null, int? agendaId = null, DateTime? desde = null, DateTime? hasta = null,
            int? diaSemana = null, TimeSpan? horaDesde = null, TimeSpan? horaHasta = null, int? FormaAtencion = null)
        {
            return esquemaIO.GetFiltered(esquemaId, agendaId, desde, hasta, diaSemana, horaDesde, horaHasta, FormaAtencion);
        }

        public Esquema Insert(Esquema esquema)
        {
            return esquemaIO.Insert(esquema);
        }

        public void Update(Esquema esquema)
        {
            esquemaIO.Update(esquema);
        }

        /// <summary>
        /// hasta is optional and is forwarded unchanged to the IO delete.
        /// </summary>
        public void Delete(int esquemaID, DateTime? hasta = null)
        {
            esquemaIO.Delete(esquemaID, hasta);
        }
    }
}
