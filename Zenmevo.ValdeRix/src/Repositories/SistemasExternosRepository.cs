/*
 * Stores and reads external-system records through one SistemasExternosIO, which is created in the
 * constructor. That IO uses the connection and transaction the context holds at that moment.
 * Before writing, a null ConsolidatedXml is generated by the mapper. Insert also gives a null
 * EntityID a new GUID string. Every read sends the IO rows through SistemaExternoParseXML,
 * including the Items of paged results, so callers get mapped entities rather than raw XML.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.ValdeRix.Repositories
{
    public class SistemasExternosRepository : ServiceWithDbContext
    {
        private readonly SistemasExternosIO SistemaExternoIO;
        public SistemasExternosRepository(DBContext dBContext) : base(dBContext) { SistemaExternoIO = new SistemasExternosIO(dBContext.Connection, dBContext.Transaction); }

        public void Update(SistemaExterno sistemaExterno)
        {
            if (sistemaExterno == null)
            {
                throw new ArgumentNullException(nameof(sistemaExterno));
            }

            // Only a null XML is regenerated. A caller-supplied value, even an empty string, is
            // written unchanged.
            sistemaExterno.ConsolidatedXml = sistemaExterno.ConsolidatedXml ?? AppConfig.Mappers.SistemaExternoGenerateXML(sistemaExterno);

            SistemaExternoIO.Update(sistemaExterno);
        }

        public SistemaExterno Insert(SistemaExterno sistemaExterno)
        {
            if (sistemaExterno == null)
            {
                throw new ArgumentNullException(nameof(sistemaExterno));
            }

            // The EntityID is filled in before the XML is built on the next line, so it is already
            // set on the entity when the mapper reads it.
            sistemaExterno.EntityID = sistemaExterno.EntityID ?? Guid.NewGuid().ToString();
            sistemaExterno.ConsolidatedXml = sistemaExterno.ConsolidatedXml ?? AppConfig.Mappers.SistemaExternoGenerateXML(sistemaExterno);

            SistemaExternoIO.Insert(sistemaExterno);

            return sistemaExterno;
        }
        public IEnumerable<SistemaExterno> GetAll()
        {
            var result = SistemaExternoIO.GetAll();

            return AppConfig.Mappers.SistemaExternoParseXML(result);
        }

        public PagedList<SistemaExterno> GetAll(int start, int limit, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {

            // The null argument leaves the description filter unset. The date window comes from
            // RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate). Only Items is replaced
            // with the parsed list, and the paging data from the IO result is returned as it came.
            var result = SistemaExternoIO.GetAll(Roles.SistemaExterno, Enums.GetCampoDescripByType(typeof(SistemaExterno)), start, limit, null, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), sort, dir);

            result.Items = AppConfig.Mappers.SistemaExternoParseXML(result.Items).ToList();

            return result;
        }

        public PagedList<SistemaExterno> Search(int start, int limit, string desc = null, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            // Works like the paged GetAll, but passes desc as the search text. The other null
            // arguments are left unset.
            var result = SistemaExternoIO.Search(Roles.SistemaExterno, Enums.GetCampoDescripByType(typeof(SistemaExterno)), start, limit, desc, null, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), null, sort, dir);

            result.Items = AppConfig.Mappers.SistemaExternoParseXML(result.Items).ToList();

            return result;
        }

        public SistemaExterno Get(int EntRoleID)
        {
            var result = SistemaExternoIO.Get(EntRoleID, Enums.GetCampoDescripByType(typeof(SistemaExterno)));

            return AppConfig.Mappers.SistemaExternoParseXML(result);
        }

        public SistemaExterno Get(string EntityID)
        {
            // Looks the record up by EntityID within the SistemaExterno role. SingleOrDefault
            // throws if more than one row matches. With no match, the mapper receives null.
            var result = SistemaExternoIO.GetByEntityID((int)Roles.SistemaExterno, EntityID, Enums.GetCampoDescripByType(typeof(SistemaExterno)));

            return AppConfig.Mappers.SistemaExternoParseXML(result.SingleOrDefault());
        }
    }
}
