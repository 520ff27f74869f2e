/*
 * Reads EspacioFisico records through one EspacioFisicoIO, built in the constructor from the base
 * context's connection and transaction. Each method forwards to it unchanged, and none of them
 * writes.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EspacioFisicoRepository : ServiceWithDbContext
    {
        private readonly EspacioFisicoIO espacioFisicoIO;

        public EspacioFisicoRepository(DBContext dBContext) : base(dBContext)
        {
            espacioFisicoIO = new EspacioFisicoIO(_dbContext.Connection, _dbContext.Transaction);
        }
        
		public EspacioFisico Get(int entRoleID)
        {
            return espacioFisicoIO.Get(entRoleID);
        }

        /// <summary>
        /// Takes a numeric reception ID, while GetRecepcionByConsultorio below takes a string ID.
        /// </summary>
        public EspacioFisico GetRecepcionByID(int idRecepcion)
        {
            return espacioFisicoIO.GetRecepcionById(idRecepcion);
        }
        
        public IEnumerable<EspacioFisico> GetRecepcionByConsultorio(string idConsultorio)
        {
            return espacioFisicoIO.GetRecepcionByConsultorio(idConsultorio);
        }
        
        /// <summary>
        /// Both filters are optional, and null values are forwarded to the IO as they are.
        /// </summary>
        public IEnumerable<EspacioFisico> GetSedesRecepcionesPuestos
                    (int? idSede = null, int? idRecepcion = null)
        {
            return espacioFisicoIO.GetSedesRecepcionesPuestos(idSede, idRecepcion); 
        }
    }
}
