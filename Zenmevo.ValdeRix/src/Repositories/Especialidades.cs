/*
 * Wraps EspecialidadIO and GrupoEspecialidadIO so callers can read, page, search, insert and
 * update specialty records through the connection and transaction held by the shared DBContext.
 * Every method builds a new IO object from the context's current Connection and Transaction, so
 * each call runs in whatever transaction the context holds at that moment. Insert and Update fill
 * in a missing identity and consolidated XML before passing the entity on. Reads forward their
 * arguments unchanged, except that the paged ones fold the optional date bounds into one range
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.ValdeRix.Repositories
{
    public class Especialidades : ServiceWithDbContext
    {
        public Especialidades(DBContext dBContext) : base(dBContext)
        {

        }

        public Especialidad Get(int entRoleID) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).Get(entRoleID);

        public IEnumerable<GrupoEspecialidades> GetManyGruposEspecialidades(IEnumerable<int> especialialidadesIDs) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetManyGruposEspecialidades(especialialidadesIDs);

        public IEnumerable<GrupoEspecialidades> GetAllGruposEspecialidades() =>
            new GrupoEspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetAll();

        public IEnumerable<Especialidad> GetAll(IEnumerable<string> empresas = null) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetAll(empresas);

        public IEnumerable<Especialidad> GetMany(IEnumerable<int> entRoleIDs) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetMany(entRoleIDs);

        public IEnumerable<Especialidad> GetMany(IEnumerable<string> entityIDs) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetMany(entityIDs);

        public IEnumerable<Especialidad> Search(string desc) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).Search(desc);

        /// <summary>
        /// Passes the specialty role constant and the description column looked up for
        /// typeof(Especialidad), so the shared paged query knows which entity kind to read. desde,
        /// hasta and ignoreDate reach it only as the single RangoFechas built by
        /// GenerateRangoFechas.
        /// </summary>
        public PagedList<Especialidad> GetAll(int start, int limit, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetAll(
                roleID: Enums.Roles.Especialidad,
                CampoDescrip: Enums.GetCampoDescripByType(typeof(Especialidad)),
                start,
                limit,
                rangoFechas: RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate),
                sort: sort, dir: dir);

        public PagedList<Especialidad> Search(int start, int limit, string desc, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null) =>
        new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).Search(start, limit, desc, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), sort: sort, dir: dir);

        public string GetExternalID(int especialidadId, string EmpresaID) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetExternalID(especialidadId, EmpresaID);

        public string GetExternalIDTasy(int especialidadId, string EmpresaID) =>
                new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetExternalIDTasy(especialidadId, EmpresaID);

        /// <summary>
        /// ToList makes the result a list before returning, so callers get the rows read during
        /// this call rather than a sequence enumerated later.
        /// </summary>
        public IEnumerable<Especialidad> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null) =>
            new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).SearchByExternalID(ExternalID, EmpresaID, Descripcion).ToList();


        public Especialidad Insert(Especialidad especialidad, string user = null)
        {
            if (especialidad is null) throw new ArgumentNullException(nameof(especialidad));

            var io = new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction);
            // A caller-supplied EntityID is kept as is, and only a null one is replaced by a new
            // GUID string. An empty string is therefore stored unchanged.
            especialidad.EntityID = especialidad.EntityID ?? Guid.NewGuid().ToString();
            // Consolidated XML is generated only when none is set, and an existing value is passed
            // through unchanged.
            especialidad.ConsolidatedXml = especialidad.ConsolidatedXml ?? especialidad.GenerateConsolidatedXml();

            // The IO Insert result is cast back to Especialidad, and the cast throws
            // InvalidCastException if the IO returns any other type.
            return (Especialidad)io.Insert(especialidad, user);

        }

        public Especialidad Update(Especialidad especialidad)
        {
            if (especialidad is null) throw new ArgumentNullException(nameof(especialidad));

            var io = new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction);
            // Same rule as Insert: XML is generated only when missing. Update returns the instance
            // it received, not a reloaded copy.
            especialidad.ConsolidatedXml = especialidad.ConsolidatedXml ?? especialidad.GenerateConsolidatedXml();
            io.Update(especialidad);

            return especialidad;

        }

        public IEnumerable<(int EntRoleID, string ExternalID, string EmpresaID)> GetExternalIDSxEspecialidad(string tasyEntityId) =>
                    new EspecialidadIO(_dbContext.Connection, _dbContext.Transaction).GetExternalIDSxEspecialidad(tasyEntityId);
    }
}
