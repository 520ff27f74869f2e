using System;
using System.Collections.Generic;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.Repositories
{
    public class PersonRoleRepository : ServiceWithDbContext
    {
        public PersonRoleRepository(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Obtiene la EntityRole dado un EntRoleID
        /// </summary>
        /// <typeparam name="T">Tipo de la entity role que se quiere obtener (Ej. Person, Patient, Movimiento)</typeparam>
        /// <param name="entRoleId">El EntRoleID de la EntityRole que se quiere obtener</param>
        public T Get<T>(int entRoleId) where T : PersonRole
        {
            // The IO is created per call so it picks up the context's current transaction.
            var personRoleIO = new PersonRoleIO<T>(_dbContext.Connection, _dbContext.Transaction);
            return personRoleIO.Get(entRoleId);
        }

        public IEnumerable<T> GetAll<T>(IEnumerable<string> Empresas = null) where T : PersonRole
        {
            var personRoleIO = new PersonRoleIO<T>(_dbContext.Connection, _dbContext.Transaction);
            // The role id comes from T's type, so T must be a type GetRoleByType recognizes.
            return personRoleIO.GetAll(GetRoleByType(typeof(T)), Empresas);
        }

        /// <summary>
        /// Obtiene los roles de una persona dada
        /// </summary>
        /// <param name="entityId">El EntityId de la entity o person al que se quieren obtener los roles</param>
        /// <returns>Los roles correspondientes a la persona, </returns>
        public IEnumerable<PersonRole> GetRoles(string entityId, DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            //Si no me mandan fechas, seteo para traer los roles con fechas a partir de hoy.
            if (dateFrom is null && dateTo is null)
            {
                dateFrom = DateTime.Now;
                dateTo = DateTime.Now;
            }
            var personRoleIO = new PersonRoleIO<PersonRole>(_dbContext.Connection, _dbContext.Transaction);
            return personRoleIO.GetRoles(entityId, dateFrom, dateTo);
        }
    }
}
