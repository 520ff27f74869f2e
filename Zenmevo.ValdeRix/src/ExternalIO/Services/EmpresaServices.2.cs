/*
 * Abstract base whose subclasses return company ID strings filtered by user, by IP address, by
 * role, or by all three in GetEmpresas. The constructor keeps the DBContext in a field visible
 * only to subclasses in this assembly.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models.Entities;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class EmpresaServices
    {
        private protected DBContext ctx;
        public EmpresaServices(DBContext dBContext)
        {
            ctx = dBContext;
        }

        public abstract IEnumerable<string> GetEmpresas(string userID, string IPaddress, Role role);
        public abstract IEnumerable<string> GetEmpresasByUser(string userID);
        public abstract IEnumerable<string> GetEmpresasByIP(string IPaddress);
        public abstract IEnumerable<string> GetEmpresasByRole(Role role);

    }
}
