/*
 * Reads and writes Cobertura records through CoberturaIO on the context's shared connection and
 * transaction, passing a description field name to most queries (DENOMINACION unless the
 * constructor is given another). Read results pass through AppConfig.Mappers.CoberturaParseXML,
 * either as a whole collection or one item at a time. Insert and Update first reject a description
 * that matches an existing record once whitespace is collapsed and case is ignored, then rebuild
 * ConsolidatedXml from the object before writing. Paged reads turn their optional dates into a
 * RangoFechas through RangoFechas.GenerateRangoFechas.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    public class CoberturasRepository : ServiceWithDbContext
    {
        private readonly CoberturaIO _coberturaIO;
        /// <summary>
        /// Field name used for the description; it is fixed for the lifetime of the repository.
        /// </summary>
        private readonly string _campo;

        public CoberturasRepository(Services.DBContext dBContext, string campo = "DENOMINACION") : base(dBContext)
        {
            _coberturaIO = new CoberturaIO(dBContext.Connection, dBContext.Transaction);
            _campo = campo;
        }

        public Cobertura Get(int id)
        {
            return AppConfig.Mappers.CoberturaParseXML(_coberturaIO.Get(id, _campo));
        }

        public IEnumerable<Cobertura> GetAll()
        {
            return AppConfig.Mappers.CoberturaParseXML(_coberturaIO.GetAll(Roles.Cobertura, _campo));
        }

        /// <summary>
        /// Returns plain ints from a fixed TipoFacturacionID column, with no XML parsing.
        /// </summary>
        public IEnumerable<int> GetAllByTipoFacturacion()
        {
            return _coberturaIO.SearchByTipoFacturacion(Roles.Cobertura, "TipoFacturacionID");
        }

        public PagedList<Cobertura> GetAll(int start, int limit, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            // Rows with blank descriptions are dropped after paging; Total is the count of the
            // whole result set as reported by the query.
            var paged = _coberturaIO
                .GetAll(Roles.Cobertura, _campo, start, limit, null, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), sort, dir);
            var coberturas = paged
                .Items.Where(c => !string.IsNullOrWhiteSpace(c.Description)).ToList();

			// Items can hold fewer than limit rows, because blank descriptions have already been
			// filtered out.
			return new PagedList<Cobertura>
			{
                Items = coberturas,
				Total = paged.Total
			};
        }

        /// <summary>
        /// Uses its own field-name parameters rather than _campo, and its results are not passed
        /// through the mapper.
        /// </summary>
        public IEnumerable<Cobertura> GetAllConPlanes(string Campo = "DENOMINACION", string CampoPlan = "PLAN")
        {
            return _coberturaIO.GetAllConPlanes(Campo, CampoPlan);
        }

        /// <summary>
        /// Each item is handed to the mapper one at a time, and the mapper's return value is
        /// ignored, so the caller gets the same objects CoberturaIO returned.
        /// </summary>
        public IEnumerable<Cobertura> Search(string query, RangoFechas rangoFechas = null)
        {
            var data = _coberturaIO.Search(Roles.Cobertura, _campo, query, null, rangoFechas);
            foreach (var cobertura in data)
            {
                AppConfig.Mappers.CoberturaParseXML(cobertura);
            }

            return data;
        }

        /// <summary>
        /// Always queries the DENOMINACION field, whatever campo the repository was built with.
        /// </summary>
        public IEnumerable<Cobertura> GetByEntityID(string entityID)
        {
            return _coberturaIO.GetByEntityID(entityID, "DENOMINACION");
        }

        public PagedList<Cobertura> Search(int start, int limit, string query, DateTime? desde = null, DateTime? hasta = null, bool ignoreDate = false, string sort = null, string dir = null)
        {
            var data = _coberturaIO.Search(Roles.Cobertura, _campo, start, limit, query, null, RangoFechas.GenerateRangoFechas(desde, hasta, ignoreDate), null, sort, dir);
            foreach (var cobertura in data.Items)
            {
                AppConfig.Mappers.CoberturaParseXML(cobertura);
            }

            return data;
        }

        public string GetExternalID(int coberturaID, string EmpresaID, string relationType = "")
        {
            return _coberturaIO.GetExternalID(Roles.Cobertura, coberturaID, EmpresaID, RelationTypes.SistemaExternoCobertura);
        }

        public IEnumerable<Cobertura> GetByExternalID(string ExternalID, string EmpresaID)
        {
            return _coberturaIO.SearchByExternalID(ExternalID, EmpresaID, null);
        }

        public IEnumerable<Cobertura> GetMany(IEnumerable<string> entityIDs)
        {
            // The field name comes from GetCampoDescripByType for the Cobertura type, not from
            // _campo.
            return AppConfig.Mappers.CoberturaParseXML(_coberturaIO.GetMany(entityIDs, Roles.Cobertura, GetCampoDescripByType(typeof(Cobertura))));
        }

        public IEnumerable<Cobertura> GetMany(IEnumerable<int> entRoleIDs)
        {
            return AppConfig.Mappers.CoberturaParseXML(_coberturaIO.GetMany(entRoleIDs, GetCampoDescripByType(typeof(Cobertura))));
        }

        /// <summary>Elimina saltos de línea, tabs y espacios dobles; trim al final.</summary>
        private static string NormalizeDescription(string desc)
        {
            if (desc == null) return string.Empty;
            // Every run of whitespace, including tabs and newlines, becomes a single space before
            // trimming, so "  Plan\tAzul \n" becomes "Plan Azul".
            return System.Text.RegularExpressions.Regex.Replace(desc, @"\s+", " ").Trim();
        }

        public void Update(Cobertura cobertura)
        {
            // EntityID is required because it tells apart the record being saved from the
            // duplicates checked for below.
            if (cobertura == null || cobertura.EntityID == null)
                throw new ArgumentNullException("cobertura");

            var normDesc = NormalizeDescription(cobertura.Description);
            // The text search only narrows the candidates; the exact normalized comparison below
            // decides whether there is a duplicate.
            var allCoberturas = Search(normDesc);
            // "Plan  Azul" and "plan azul" count as the same description, but a match with the
            // same EntityID is ignored, so saving a record without changing its description
            // passes.
            if (allCoberturas.Any(c =>
                NormalizeDescription(c.Description).Equals(normDesc, StringComparison.OrdinalIgnoreCase) &&
                c.EntityID != cobertura.EntityID))
            {
                throw new BusinessException($"Ya existe una Cobertura con la descripción “{cobertura.Description}”.");
            }

            // ConsolidatedXml is rebuilt from the current fields so the stored XML matches the
            // object being written.
            cobertura.ConsolidatedXml = AppConfig.Mappers.CoberturaGenerateXML(cobertura);
            _coberturaIO.Update(cobertura);
        }

        public Cobertura Insert(Cobertura cobertura)
        {
            if (cobertura == null)
                throw new ArgumentNullException("cobertura");

            var normDesc = NormalizeDescription(cobertura.Description);
            var allCoberturas = Search(normDesc);
            // No EntityID is excluded here, so any matching description rejects the insert.
            if (allCoberturas.Any(c =>
                NormalizeDescription(c.Description).Equals(normDesc, StringComparison.OrdinalIgnoreCase)))
            {
                throw new BusinessException($"Ya existe una Cobertura con la descripción “{cobertura.Description}”.");
            }

            // A missing EntityID gets a GUID in the default lower-case format; there is no
            // upper-casing here.
            cobertura.EntityID = cobertura.EntityID ?? Guid.NewGuid().ToString();
            cobertura.ConsolidatedXml = AppConfig.Mappers.CoberturaGenerateXML(cobertura);
            var inserted = _coberturaIO.Insert(cobertura);
            // The record returned by CoberturaIO is mapped before it is handed back.
            return AppConfig.Mappers.Cobertura(inserted);
        }
    }
}
