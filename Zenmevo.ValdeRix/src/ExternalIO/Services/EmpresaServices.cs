/*
 * Abstract contract resolving the company IDs a user may work with: by user, by IP address, by
 * role, or by all three combined. The passed DBContext is kept for subclasses.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class EmpresaServices
    {
        protected DBContext WebfeelDbContext { get; }

        public EmpresaServices(DBContext webfeelDbContext)
        {
            WebfeelDbContext = webfeelDbContext;
        }

        public abstract IEnumerable<string> GetEmpresas(string userID, string IPaddress, Role role);

        public abstract IEnumerable<string> GetEmpresasByUser(string userID);

        public abstract IEnumerable<string> GetEmpresasByIP(string IPaddress);

        public abstract IEnumerable<string> GetEmpresasByRole(Role role);
    }
}
