/*
 * Base for services: holds a single non-null DBContext on which derived services build their
 * repositories and IO objects.
 */
using Zenmevo.ValdeRix.Repositories;
using System;

namespace Zenmevo.ValdeRix.Services
{
    public abstract class ServiceWithDbContext
    {
        private protected readonly DBContext _dbContext;

        public ServiceWithDbContext(DBContext dBContext)
        {
            _dbContext = dBContext ?? throw new System.ArgumentNullException(nameof(dBContext));
        }
    }
}
