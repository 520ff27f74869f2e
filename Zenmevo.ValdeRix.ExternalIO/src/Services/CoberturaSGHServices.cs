/*
 * Lists the coverages for an SGH site. GetAll first turns the site code into a fixed company ID,
 * then reads that company's relations to coverages that are valid now. It keeps only coverages
 * whose EntityID appears as a related entity in one of those relations. When that filter keeps
 * nothing, a second repository query supplies the result instead.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    class CoberturaSGHServices : CoberturasExternalServices
    {
        public DBContext _webfeelDBContext;
        CoberturasRepository _coberturaRepository;

        public CoberturaSGHServices(DBContext webfeelDBContext) : base(webfeelDBContext)
        {
            _webfeelDBContext = webfeelDBContext;
            _coberturaRepository = new CoberturasRepository(_webfeelDBContext, "DENOMINACION");
        }

        public override List<Cobertura> GetAll(ExternalParameters parameters)
        {
            // A missing bag or a null Sede stops here with ArgumentException, before ToLower could
            // throw on null.
            var parametroSGH = parameters.As<SGHExternalParameters>();
            if (parametroSGH == null || parametroSGH.Sede == null)
                throw new ArgumentException("Invalid parameters for SGH.");
            var EmpresaId = "";

            // Lowercasing makes the match case-insensitive, so "BZT" and "bzt" both resolve; any
            // other code throws "Sede no configurada".
            switch (parametroSGH.Sede.ToLower())
            {
                case "bzt":
                    EmpresaId = "57879DFE-591D-4D52-8E9C-7D82202FB8FF";
                    break;
                case "ssi":
                    EmpresaId = "D47280E2-4C1F-463E-ADC9-87F350910BBF";
                    break;
                case "csr":
                    EmpresaId = "6b92fddb-01ba-4950-9cc5-736749e17774";
                    break;
                case "cds":
                    EmpresaId = "1E2082FA-8EB5-4984-9EB1-6FA318F59667";
                    break;
                default:
                    throw new Exception("Sede no configurada");
            }
            // A new repository is built on every call over the shared context.
            var _webfeelRepository = new WebfeelRepository(_webfeelDBContext);

            // Obtengo todas las relaciones que están vinculadas con la empresa SGH, donde la entidad sea plan o cobertura
            var rels = _webfeelRepository.EntityRelations.Get(EmpresaId, new List<int> { (int)Roles.Plan, (int)Roles.Empresa }, null, new List<int> { (int)Roles.Cobertura }, null, null, DateTime.Now);
            /// Si no encuentra relaciones de cobertura, usa todas, de lo contrario Filtra las coberturas que están relacionadas con SGH
            
            List<Cobertura> coberturas = _webfeelRepository.Coberturas.GetAll().ToList().Where(cobertura => rels.Any(rel => rel.EntityRelatedID == cobertura.EntityID)).ToList();
            // ToList never yields null, so in practice this returns whenever at least one coverage
            // matched a relation. For example, three relations that match two coverages return
            // those two.
            if (coberturas == null || coberturas.Any())
            {
                return coberturas;
            }

            // Reached only when the filter matched nothing, such as when the company has no
            // coverage relations at all.
            return _webfeelRepository.Coberturas.GetAll(1, 2000, DateTime.Today, DateTime.Today, false, null, null).Items.ToList();
            
        }
    }
}
