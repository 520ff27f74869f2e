/*
 * Keeps one database connection given to the constructor and exposes an asynchronous query that
 * returns a sequence of ints through DapperIO. Any failure is logged with log4net and rethrown as
 * ExternalException carrying the original message.
 */
using Dapper;
using Zenmevo.Webfeel.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using log4net;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class BonoFirmaIO
    {
        private readonly IDbConnection Connection;
		           

        #region Constructors

        public BonoFirmaIO(IDbConnection connection)
        {
            Connection = connection;
        }

        #endregion

       
        public async Task<IEnumerable<int>> GetConFirmaAsync(IEnumerable<int> bonos)
        {
            try
            {
                string str = string.Empty;
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // caller's synchronization context.
                return await DapperIO.QueryAsync<int>(Connection, str).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
                throw new ExternalException(exception.Message);
            }
        }
        
    }
}
