/*
 * Provider (Prestador) records go through PrestadorIO on the DBContext's connection and
 * transaction. Every read except GetMany passes its results through PrestadorParseXML. The paged
 * reads replace the page's Items with the parsed list. The paged reads, the single reads and
 * GetMany take the description column from Enums.GetCampoDescripByType for the Prestador type.
 * Update writes into the existing XML only when the provider has a parsed XML tree and the role
 * XML settings give a description path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.Repositories
{
    /// <summary>
    /// Repository for providers; on insert a ConsolidatedXml already set on the provider is kept, and one is
    /// generated only when it is null; on update the description is written into it, keeping its other elements.
    /// </summary>
    public class PrestadorRepository:ServiceWithDbContext
    {
        private readonly PrestadorIO PrestadorIO;

        public PrestadorRepository(DBContext dBContext) : base(dBContext)
        {
            PrestadorIO = new PrestadorIO(dBContext.Connection, dBContext.Transaction);
        }

        public void Update(Prestador Prestador)
        {
            if (Prestador == null) throw new ArgumentNullException(nameof(Prestador));
            // Update and Insert each build a separate PrestadorIO over the same connection and
            // transaction.
            var prestadorIO = new PrestadorIO(_dbContext.Connection, _dbContext.Transaction);

            // Path of the description element inside the provider XML, read from the role XML
            // definitions. It is null when any level of that setting is missing.
            var descripcion = AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions?.Prestador?.Description;
            if (Prestador.ParseConsolidatedXml != null && descripcion != null)
            {
                // The provider's Description is written at that path in the parsed tree. The tree
                // is then serialized on one line, without indentation, as the new ConsolidatedXml.
                Zenmevo.ValdeRix.Util.XML.SetXElement(Prestador.ParseConsolidatedXml, descripcion, Prestador.Description);
                Prestador.ConsolidatedXml = Prestador.ParseConsolidatedXml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            }
            else
            {
                // Reached when there is no parsed XML or no configured path. The description is
                // then not written into the XML. An existing ConsolidatedXml is kept as it is, and
                // one is generated only when it is null.
                Prestador.ConsolidatedXml = Prestador.ConsolidatedXml ?? AppConfig.Mappers.PrestadorGenerateXML(Prestador);
            }
            prestadorIO.Update(Prestador);
        }

        public IEnumerable<Prestador> GetMany(IEnumerable<int> PrestadoresIds)
        {
            var campo = Enums.GetCampoDescripByType(typeof(Prestador));

            return PrestadorIO.GetMany(PrestadoresIds, campo);

        }

        public Prestador Insert(Prestador Prestador)
        {
            if (Prestador == null) throw new ArgumentNullException(nameof(Prestador));
            // A GUID EntityID is assigned first, so it is already set when PrestadorGenerateXML
            // runs.
            Prestador.EntityID = Prestador.EntityID ?? Guid.NewGuid().ToString();
            var prestadorIO = new PrestadorIO(_dbContext.Connection, _dbContext.Transaction);
            Prestador.ConsolidatedXml = Prestador.ConsolidatedXml ?? AppConfig.Mappers.PrestadorGenerateXML(Prestador);
            prestadorIO.Insert(Prestador);
            // Returns the same instance that was passed in, not an object read back from
            // PrestadorIO.
            return Prestador;
        }

        public IEnumerable<Prestador> GetAll()
        {
            var prestadores = PrestadorIO.GetAll();
            return AppConfig.Mappers.PrestadorParseXML(prestadores);

        }

        public PagedList<Prestador> GetAll(int start, int limit, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            var campoDescrip = Enums.GetCampoDescripByType(typeof(Prestador));
            var rangoFechas = RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate);
            var response = PrestadorIO.GetAll(Roles.Prestador, campoDescrip, start, limit, null, rangoFechas, sort, dir);
            // ToList materializes the parsed items, so the page holds a concrete list.
            response.Items = AppConfig.Mappers.PrestadorParseXML(response.Items).ToList();
            return response;
        }

        public PagedList<Prestador> Search(int start, int limit, string desc = null, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            var campoDescrip = Enums.GetCampoDescripByType(typeof(Prestador));
            var rangoFechas = RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate);

            var response = PrestadorIO.Search(Roles.Prestador, campoDescrip, start, limit, desc, rangoFechas: rangoFechas, sort: sort, dir: dir);
            response.Items = AppConfig.Mappers.PrestadorParseXML(response.Items).ToList();
            return response;
        }

        public Prestador Get(int EntRoleID)
        {
            var campoDescrip = Enums.GetCampoDescripByType(typeof(Prestador));
            var prestador = PrestadorIO.Get(EntRoleID, campoDescrip);
            return AppConfig.Mappers.PrestadorParseXML(prestador);
        }

        public Prestador Get(string EntityID)
        {
            var campoDescrip = Enums.GetCampoDescripByType(typeof(Prestador));
            var prestador = PrestadorIO.GetByEntityID((int)Roles.Prestador, EntityID, campoDescrip);
            // SingleOrDefault gives null when no row matches. It throws InvalidOperationException
            // when more than one provider has this EntityID.
            return AppConfig.Mappers.PrestadorParseXML(prestador.SingleOrDefault());
        }
    }
}
