/*
 * Reads and writes file rows through TblFilesIO. Before each call, the tblFilesIO field is
 * replaced with a new instance built from the context's current connection and transaction. A
 * transaction begun on the context after construction is therefore still picked up. InsertFile
 * returns the int that the IO insert reports.
 */
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.Repositories
{
    public class TblFilesRepository : ServiceWithDbContext
    {
        private TblFilesIO tblFilesIO;
        public TblFilesRepository(DBContext dBContext) : base(dBContext)
        { }

        public int InsertFile(Files file)
        {
            tblFilesIO = new TblFilesIO(_dbContext.Connection, _dbContext.Transaction);
            return tblFilesIO.InsertFile(file);
        }

        public void UpdateFile(Files file)
        {
            tblFilesIO = new TblFilesIO(_dbContext.Connection, _dbContext.Transaction);
            tblFilesIO.UpdateFile(file);
        }

        public Files GetFileData(int dbid)
        {
            tblFilesIO = new TblFilesIO(_dbContext.Connection, _dbContext.Transaction);
            return tblFilesIO.GetFileData(dbid);
        }
    }
}
