/*
 * Reads and writes Sede records and their reception, workstation and consultorio spaces through a
 * SedeIO data layer that shares the database context's connection and transaction. Read methods
 * fetch rows from SedeIO and pass them through AppConfig.Mappers.SedeParseXML before returning
 * them. Insert and update methods fill EntityID and ConsolidatedXml before SedeIO stores the
 * object. The reception queries can also run a second consultorio query and copy its Consultorios
 * lists onto matching entries by EntRoleID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.General;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Repositories
{
    public class SedeRepository : Services.ServiceWithDbContext
    {
        /// <summary>
        /// Created once in the constructor with the context's connection and transaction, so every
        /// call on this instance goes through that same pair.
        /// </summary>
        private SedeIO sedeIO;

        public SedeRepository(Services.DBContext dBContext)
            : base(dBContext)
        {
            sedeIO = new SedeIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public Sede Get(int entRoleId)
        {
            return AppConfig.Mappers.SedeParseXML(sedeIO.Get(entRoleId));
        }

        public Sede GetByEntityID(string entityID)
        {
            // SingleOrDefault yields null when no row matches and throws when more than one row
            // carries this entityID.
            var sede = sedeIO.GetByEntityID((int)Models.Enums.Roles.Sede, entityID, Enums.GetCampoDescripByType(typeof(Sede))).SingleOrDefault();

            if (sede == null)
            {
                return null;
            }

            return AppConfig.Mappers.SedeParseXML(sede);
        }

        /// <summary>
        /// The ToList call materializes the rows before the mapper sees them; the description
        /// column defaults to "DENOMINACION".
        /// </summary>
        public IEnumerable<Sede> GetMany(IEnumerable<int> entRoleIDs, string CampoDescrip = "DENOMINACION")
        {
            return AppConfig.Mappers.SedeParseXML(sedeIO.GetMany(entRoleIDs, CampoDescrip).ToList());
        }

        public IEnumerable<Sede> GetMany(IEnumerable<string> entityIDs, string CampoDescrip = "DENOMINACION")
        {
            return AppConfig.Mappers.SedeParseXML(sedeIO.GetMany(entityIDs, CampoDescrip).ToList());
        }

        public IEnumerable<Sede> GetAll(IEnumerable<string> empresas = null, DateTime? desde = null, DateTime? hasta = null)
        {
            var res = sedeIO.GetAll(empresas, desde, hasta).ToList();
            // The mapper's return value is discarded and the list itself is returned, so the rows
            // keep whatever the mapper does to the list's elements.
            AppConfig.Mappers.SedeParseXML(res);
            return res;
        }

        public IEnumerable<Sede> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null)
        {
            List<Sede> sedes = sedeIO.SearchByExternalID(ExternalID, EmpresaID, Descripcion).ToList();
            AppConfig.Mappers.SedeParseXML(sedes);
            return sedes;
        }

        public string GetExternalID(int sedeId, string EmpresaID, string relationType = "")
        {
            return sedeIO.GetExternalID(sedeId, EmpresaID, relationType);
        }

        public PagedList<Sede> Search(int start, int limit, IEnumerable<string> empresas = null, string desc = null, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            // The date range is built first, and ignoreDate is passed in with desde and hasta.
            var rango = RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate);
            PagedList<Sede> sedes = sedeIO.Search(Models.Enums.Roles.Sede, Enums.GetCampoDescripByType(typeof(Sede)), start, limit, desc, empresas, rango, null, sort, dir);
            // Items is replaced by the mapped sequence, materialized so the paged result holds a
            // list.
            sedes.Items = AppConfig.Mappers.SedeParseXML(sedes.Items).ToList();
            return sedes;
        }

        public PagedList<Sede> GetAll(int start, int limit, IEnumerable<string> empresas = null, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            var rango = RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate);
            // Same query as Search, but with null in the description-filter position, so the rows
            // are not narrowed by text.
            PagedList<Sede> sedes = sedeIO.Search(Models.Enums.Roles.Sede, Enums.GetCampoDescripByType(typeof(Sede)), start, limit, null, empresas, rango, null, sort, dir);
            sedes.Items = AppConfig.Mappers.SedeParseXML(sedes.Items).ToList();
            return sedes;
        }

        public Sede Insert(Sede sede)
        {
            if (sede == null)
            {
                throw new ArgumentNullException(nameof(sede));
            }

            // A new ID is generated only when none was given: an upper-case GUID in the invariant
            // culture, such as "3F2504E0-4F89-11D3-9A0C-0305E82C3301". A caller-supplied EntityID
            // is kept.
            sede.EntityID = sede.EntityID ?? Guid.NewGuid().ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // An XML already set on the object is kept here, while Update always rebuilds it.
            sede.ConsolidatedXml = sede.ConsolidatedXml ?? AppConfig.Mappers.SedeGenerateXML(sede);
            return (Sede)sedeIO.Insert(sede);
        }

        public Sede Update(Sede sede)
        {
            if (sede == null)
            {
                throw new ArgumentNullException(nameof(sede));
            }

            // As with the reception methods, ConsolidatedXml is rebuilt from the object, so
            // field changes are always reflected.
            sede.ConsolidatedXml = AppConfig.Mappers.SedeGenerateXML(sede);
            sedeIO.Update(sede);
            // Returns the same instance that was passed in, with its new ConsolidatedXml, not a
            // re-read from storage.
            return sede;
        }

        public IEnumerable<EspacioFisicoRecepPuesto> GetRecepciones(int sedeID, bool incluyeConsultorios, bool useCollate = false)
        {
            var recepciones = sedeIO.GetSedesRecepcionesPuestos(sedeID, null, useCollate);

            if (incluyeConsultorios)
            {
                // Consultorios are fetched once for the whole sede, and their Hijos are scanned
                // again for every workstation.
                var consultorios = sedeIO.GetConsultoriosBySede(sedeID, useCollate: useCollate);

                foreach (var espFisRecep in recepciones)
                {
                    // For each workstation, every consultorio entry with an equal EntRoleID
                    // overwrites puesto.Consultorios. When several entries match, the last one
                    // wins, and workstations with no match keep their value. The cost grows as
                    // receptions × workstations × consultorio entries.
                    foreach (EspacioFisicoRecepPuesto puesto in espFisRecep.Hijos)
                    {
                        foreach (EspacioFisicoRecepPuesto cons in consultorios.Hijos)
                        {
                            if (cons.EntRoleID == puesto.EntRoleID)
                            {
                                puesto.Consultorios = cons.Consultorios;
                            }
                        }
                    }
                }
            }

            return recepciones;
        }

        public IEnumerable<EspacioFisicoRecepPuesto> GetRecepcionesAgrupadasPorSector(int sedeID, bool incluyeConsultorios, bool useCollate = false)
        {
            // This tree has one more level than GetRecepciones: sector, then reception, then
            // workstation, and matching happens at the third level.
            var sectores = sedeIO.GetSedesSectoresRecepcionesPuestos(sedeID, useCollate);

            if (incluyeConsultorios)
            {
                var consultorios = sedeIO.GetConsultoriosBySede(sedeID, useCollate: useCollate);

                foreach (var espFisSec in sectores)
                {
                    foreach (EspacioFisicoRecepPuesto espFis in espFisSec.Hijos)
                    {
                        // rec here is the third-level node, and it receives Consultorios under the
                        // same last-match-wins rule as GetRecepciones.
                        foreach (EspacioFisicoRecepPuesto rec in espFis.Hijos)
                        {
                            foreach (EspacioFisicoRecepPuesto cons in consultorios.Hijos)
                            {
                                if (cons.EntRoleID == rec.EntRoleID)
                                {
                                    rec.Consultorios = cons.Consultorios;
                                }
                            }
                        }
                    }
                }
            }

            return sectores;
        }

        public EspacioFisicoRecepPuesto GetConsultorios(int sedeID, bool useCollate = false)
        {
            return sedeIO.GetConsultoriosBySede(sedeID, useCollate: useCollate);
        }

        public EspacioFisicoRecepPuesto GetConsultoriosByEsquema(Models.Turnos.Esquema esquema, bool soloDisponibles = false, bool useCollate = false)
        {
            // esquema, its Agenda and Agenda.Sede are dereferenced directly; a null EspacioFisico
            // passes a null ID instead.
            return sedeIO.GetConsultoriosBySede(esquema.Agenda.Sede.EntRoleID, esquema.DiaSemana, esquema.DateFrom, esquema.DateTo, esquema.HoraDesde, esquema.HoraHasta, esquema.EspacioFisico?.ID, soloDisponibles, useCollate);
        }

        public async Task<EspacioFisicoRecepPuesto> InsertRecepcion(EspacioFisicoRecepPuesto recepcion)
        {
            if (recepcion == null)
            {
                throw new ArgumentNullException(nameof(recepcion));
            }

            recepcion.EntityID = recepcion.EntityID ?? Guid.NewGuid().ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // The XML is always regenerated from the object here, overwriting any value the caller
            // set; this differs from Insert for a Sede.
            recepcion.ConsolidatedXml = recepcion.GenerateConsolidatedXml();

            // ConfigureAwait(false) lets the continuation run without the captured synchronization
            // context.
            return await sedeIO.InsertRecepcion(recepcion).ConfigureAwait(false);
        }

        public async Task<EspacioFisicoRecepPuesto> UpdateRecepcion(EspacioFisicoRecepPuesto recepcion)
        {
            if (recepcion == null)
            {
                throw new ArgumentNullException(nameof(recepcion));
            }

            recepcion.ConsolidatedXml = recepcion.GenerateConsolidatedXml();

            return await sedeIO.UpdateRecepcion(recepcion).ConfigureAwait(false);
        }

        public async Task<EspacioFisicoRecepPuesto> InsertConsultorio(EspacioFisicoRecepPuesto consultorio)
        {
            if (consultorio == null)
            {
                throw new ArgumentNullException(nameof(consultorio));
            }

            // The consultorio goes to SedeIO unchanged, with no EntityID or ConsolidatedXml filled
            // in here, unlike InsertRecepcion.
            return await sedeIO.InsertConsultorio(consultorio).ConfigureAwait(false);
        }

        public async Task<EspacioFisicoRecepPuesto> UpdateConsultorio(EspacioFisicoRecepPuesto consultorio)
        {
            if (consultorio == null)
            {
                throw new ArgumentNullException(nameof(consultorio));
            }

            // As with InsertConsultorio, ConsolidatedXml is not rebuilt before the update.
            return await sedeIO.UpdateConsultorio(consultorio).ConfigureAwait(false);
        }
    }
}
