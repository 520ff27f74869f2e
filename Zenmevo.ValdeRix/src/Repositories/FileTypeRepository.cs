/*
 * Lists the available FileType records asynchronously through FileTypeIO.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class FileTypeRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Assigned on each GetTypeFiles call rather than in the constructor, so it uses the
        /// context's connection and transaction as they are at call time.
        /// </summary>
        private FileTypeIO _fileTypeIO;

        public FileTypeRepository(DBContext dBContext) : base(dBContext)
        {

        }

        public async Task<List<FileType>> GetTypeFiles()
        {
            _fileTypeIO = new FileTypeIO(_dbContext.Connection, _dbContext.Transaction);
            return await _fileTypeIO.GetAll();
        }
    }
}
