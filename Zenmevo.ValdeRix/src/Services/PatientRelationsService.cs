/*
 * Keeps a patient's links to the insurers and plans on its coverages, and to an external system,
 * matched against what the database holds. Coverage data from the Paciente's Coberturas list goes
 * into two stores. One is entity relations of type PacienteCobertura or PacientePlan, which carry
 * the member number as ExternalID. The other is role-to-role relations labelled by a RelationID
 * text. Creation inserts both kinds outright, while the update path compares current coverages
 * with stored relations and applies modifications, removals and additions in that order. Every
 * repository is built on the context given to the constructor.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.ValdeRix.Services
{
    /// <summary>
    /// Stateless apart from the database context, so each call builds its own repositories and the
    /// instance can be reused across patients.
    /// </summary>
    public class PatientRelationsService
            : ServiceWithDbContext
    {

        /// <summary>
        /// The context is handed to the base class and then shared by every repository these
        /// methods create, so all their reads and writes go through the same context.
        /// </summary>
        public PatientRelationsService(DBContext dBContext)
            : base(dBContext)
        { }

        /// <summary>
        /// Writes the first set of coverage relations for a patient that has none yet, with no
        /// check against existing rows, and returns the entity relations it inserted.
        /// </summary>
        public List<EntityRelationExternalID> CreatePacienteCoberturaRelations(
            Paciente paciente)
        {
            // A null patient fails here before anything is written. A null check on Coberturas is
            // not done, so that list must be present.
            if (paciente == null)
            {
                    throw new ArgumentNullException(nameof(paciente));
            }
           
            // One PacienteCobertura relation per coverage with an insurer, pointing from the
            // insurer entity to the patient. The member number NroAfiliado goes both into
            // ExternalID and inside the ExternalID element of XMLData, and the coverage's own
            // dates are copied.
            List<EntityRelationExternalID> relations
                = paciente.Coberturas
                            .Where(c => c.Financiador != null)
                            .Select(c
                                    =>
                                    new EntityRelationExternalID
                                    {
                                        EntityID = c.Financiador.EntityID,
                                        RolID = c.Financiador.RoleID,
                                        EntityRelatedID
                                                = paciente.EntityID,
                                        RolRelatedID = paciente.RoleID,
                                        RelationType
                                                = RelationTypes
                                                  .PacienteCobertura,
                                        DateFrom = c.DateFrom,
                                        DateTo = c.DateTo,
                                        XMLData = @"<EntityRelation>" +
                                                  @"<ExternalID>" +
                                                  c.NroAfiliado +
                                                  @"</ExternalID>" +
                                                  @"</EntityRelation>",
                                        ExternalID = c.NroAfiliado
                                    }).ToList();
            // Plan relations are appended after the insurer ones, one per coverage with a plan,
            // reusing that coverage's member number. A coverage with both an insurer and a plan
            // therefore yields two relations, for example two coverages of that kind give four.
            relations.AddRange(paciente.Coberturas
                                        .Where(c => c.Plan != null)
                                        .Select(c
                                                =>
                                                new EntityRelationExternalID
                                                {
                                                    EntityID = c.Plan.EntityID,
                                                    RolID = c.Plan.RoleID,
                                                    EntityRelatedID
                                                             = paciente
                                                               .EntityID,
                                                    RolRelatedID
                                                            = paciente.RoleID,
                                                    RelationType
                                                            = RelationTypes
                                                               .PacientePlan,
                                                    DateFrom = c.DateFrom,
                                                    DateTo = c.DateTo,
                                                    XMLData = @"<EntityRelation>" +
                                                              @"<ExternalID>" +
                                                              c.NroAfiliado
                                                              +
                                                              @"</ExternalID>" +
                                                              @"</EntityRelation>",
                                                    ExternalID = c.NroAfiliado
                                                }));
            
            // All entity relations are inserted in one call after both lists are built, so insurer
            // rows precede plan rows in the batch.
            EntityRelationRepository entityRelationRepository = new EntityRelationRepository(_dbContext);
            entityRelationRepository.Insert(relations);


            EntityRolRelationRepository entityRolRelationRepository = new EntityRolRelationRepository(_dbContext);
            // The role-level links use the coverage's FinanciadorID, not the loaded Financiador
            // entity, and run only for coverages whose Financiador is set. Each link starts today
            // with no end date.
            foreach (int? coberturaFinanciador in paciente.Coberturas.Where(c => c.Financiador != null).Select(c => c.FinanciadorID))
            {
                entityRolRelationRepository.Insert(new EntityRolRelation
                {
                    EntityRolID = coberturaFinanciador,
                    EntityRolIDRelated = paciente.EntRoleID,
                    RelationID = "Asegura a ",
                    DateFrom = DateTime.Now.Date,
                    Dateto = null
                });
            }

            // Same as the insurer loop but for plans, with the "Plan de   " label. The label's
            // exact text, including its trailing spaces, is what gets stored.
            foreach (int? plan in paciente.Coberturas.Where(c => c.Plan != null).Select(c => c.PlanID))
            {
                entityRolRelationRepository.Insert(new EntityRolRelation
                {
                    EntityRolID = plan,
                    EntityRolIDRelated = paciente.EntRoleID,
                    RelationID = "Plan de   ",
                    DateFrom = DateTime.Now.Date,
                    Dateto = null
                });
            }
            
            // Only the entity relations are returned; the role-level links written above are not
            // part of the result.
            return relations;
        }

        /// <summary>
        /// Actualiza las relaciones de cobertura y plan de un paciente, si no se proveen las relaciones actuales se
        /// recuperan de la base de datos.
        /// </summary>
        public ABMResultado<IEnumerable<EntityRelationExternalID>> UpdatePacienteCoberturaRelations(
            Paciente paciente,
            IEnumerable<EntityRelationExternalID> coberturasExistentes = null,
            IEnumerable<EntityRelationExternalID> planesExistentes = null,
            bool useCollate = false)
        {
            // Collects the three change sets: Modificaciones, Bajas and Altas. They are also
            // written to the database below, so the caller gets back exactly what was applied.
            ABMResultado<IEnumerable<EntityRelationExternalID>> output = new ABMResultado<IEnumerable<EntityRelationExternalID>>();
            EntityRelationRepository entityRelationRepository = new EntityRelationRepository(_dbContext);
            
            // Obtener relaciones existentes del paciente.
            if (coberturasExistentes == null)
            {
                // Existing insurer relations for the patient, in either the permanent or temporary
                // patient role, with no date filter. The useCollate flag is passed through
                // unchanged.
                coberturasExistentes = entityRelationRepository.GetExternalIDs(
                    EntityID: null,
                    RolIDs: new List<int> { (int)Roles.Cobertura },
                    EntityRelatedID: paciente.EntityID,
                    RolRelatedIDs: new List<int> {
                        (int)Roles.Paciente,
                        (int)Roles.PacienteTemporario
                    },
                    RelationType: RelationTypes.PacienteCobertura,
                    DateFrom: null,
                    DateTo: null,
                    campo: "ExternalID",
                    campoTipo: "ExternalIDType",
                    useCollate: useCollate
                    );
            }

            // Caller-supplied lists skip these queries, which lets a caller that already loaded
            // the relations avoid a second read.
            if (planesExistentes == null)
            {
                planesExistentes = entityRelationRepository.GetExternalIDs(
                    EntityID: null,
                    RolIDs: new List<int> { (int)Roles.Plan },
                    EntityRelatedID: paciente.EntityID,
                    RolRelatedIDs: new List<int> {
                        (int)Roles.Paciente,
                        (int)Roles.PacienteTemporario
                    },
                    RelationType: RelationTypes.PacientePlan,
                    DateFrom: null,
                    DateTo: null,
                    campo: "ExternalID",
                    campoTipo: "ExternalIDType",
                    useCollate: useCollate
                    );
            }
            // Modifications are existing relations whose entity is still on a coverage but whose
            // stored ExternalID differs from the coverage's member number. Only IdRelation, the
            // identity fields and the rebuilt XMLData/ExternalID are filled in. For example, a
            // stored "A" against a coverage now saying "B" yields one row carrying "B"; two
            // coverages with the same insurer entity join twice to one stored row.
            output.Modificaciones = coberturasExistentes
                .Join(paciente.Coberturas.Where(c => c.Financiador != null), e => e.EntityID, n => n.Financiador.EntityID, (e, n) => new { e, n })
                .Where(a => a.e.ExternalID != a.n.NroAfiliado)
                .Select(a => new EntityRelationExternalID
                {
                    IdRelation = a.e.IdRelation,
                    EntityID = a.e.EntityID,
                    RolID = a.e.RolID,
                    EntityRelatedID = a.e.EntityRelatedID,
                    RolRelatedID = a.e.RolRelatedID,
                    RelationType = a.e.RelationType,
                    XMLData = @"<EntityRelation>" +
                              @"<ExternalID>" +
                                a.n.NroAfiliado +
                              @"</ExternalID>" +
                              @"</EntityRelation>",
                    ExternalID = a.n.NroAfiliado,
                    
                }).Concat(planesExistentes
                .Join(paciente.Coberturas.Where(c => c.Plan != null), e => e.EntityID, n => n.Plan.EntityID, (e, n) => new { e, n })
                .Where(a => a.e.ExternalID != a.n.NroAfiliado)
                .Select(a => new EntityRelationExternalID
                {
                    IdRelation = a.e.IdRelation,
                    EntityID = a.e.EntityID,
                    RolID = a.e.RolID,
                    EntityRelatedID = a.e.EntityRelatedID,
                    RolRelatedID = a.e.RolRelatedID,
                    RelationType = a.e.RelationType,
                    XMLData = @"<EntityRelation>" +
                              @"<ExternalID>" +
                                a.n.NroAfiliado +
                              @"</ExternalID>" +
                              @"</EntityRelation>",
                    ExternalID = a.n.NroAfiliado,
                }));
            
            // Removals are stored relations whose entity matches no coverage's insurer or plan any
            // more, compared by EntityID only. The ?. lets coverages without an insurer or plan
            // simply not match.
            output.Bajas = coberturasExistentes.Where(e => !paciente.Coberturas.Any(c => c.Financiador?.EntityID == e.EntityID)).Concat(planesExistentes.Where(e => !paciente.Coberturas.Any(c => c.Plan?.EntityID == e.EntityID)));
            // Additions are coverages whose insurer or plan entity has no stored relation of the
            // matching kind. They are built the same way as in CreatePacienteCoberturaRelations,
            // and ToList fixes them before the lazy Modificaciones and Bajas are enumerated by the
            // writes.
            output.Altas = paciente.Coberturas
                .Where(c => c.Financiador != null && !coberturasExistentes.Any(e => c.Financiador.EntityID == e.EntityID))
                .Select(c => new EntityRelationExternalID
                {
                    EntityID = c.Financiador.EntityID,
                    RolID = c.Financiador.RoleID,
                    EntityRelatedID = paciente.EntityID,
                    RolRelatedID = paciente.RoleID,
                    RelationType = RelationTypes.PacienteCobertura,
                    DateFrom = c.DateFrom,
                    DateTo = c.DateTo,
                    XMLData = @"<EntityRelation>" +
                              @"<ExternalID>" +
                                c.NroAfiliado +
                              @"</ExternalID>" +
                              @"</EntityRelation>",
                    ExternalID = c.NroAfiliado
                })
                .Concat(paciente.Coberturas
                .Where(c => c.Plan != null && !planesExistentes.Any(e => c.Plan.EntityID == e.EntityID))
                .Select(c => new EntityRelationExternalID
                {
                    EntityID = c.Plan.EntityID,
                    RolID = c.Plan.RoleID,
                    EntityRelatedID = paciente.EntityID,
                    RolRelatedID = paciente.RoleID,
                    RelationType = RelationTypes.PacientePlan,
                    DateFrom = c.DateFrom,
                    DateTo = c.DateTo,
                    XMLData = @"<EntityRelation>" +
                              @"<ExternalID>" +
                                c.NroAfiliado +
                              @"</ExternalID>" +
                              @"</EntityRelation>",
                    ExternalID = c.NroAfiliado
                }))
                .ToList();

            // Writes are done as updates first, then deletes by IdRelation, then inserts. The
            // three sets come from disjoint entity matches, so no row is both changed and removed.
            entityRelationRepository.Update(output.Modificaciones);
            entityRelationRepository.Delete(output.Bajas.Select(e => e.IdRelation));
            entityRelationRepository.Insert(output.Altas);

            EntityRolRelationRepository entityRolRelationRepository = new EntityRolRelationRepository(_dbContext);
            // Current role-level links pointing at this patient's role. Rows with a null on either
            // side are dropped so the .Value reads below cannot fail.
            List<EntityRolRelation> relacionesActuales = entityRolRelationRepository
                .GetByEntityRolIDRelated(paciente.EntRoleID)
                .Where(r => r.EntityRolID != null && r.EntityRolIDRelated != null)
                .ToList();
            
            // Distinct insurer role IDs from coverages that have both the entity and its ID, so a
            // repeated insurer is linked once.
            List<int> vigentesNuevasFinanciadores = paciente.Coberturas
                .Where(c => c.Financiador != null && c.FinanciadorID.HasValue)
                .Select(c => c.FinanciadorID.Value)
                .Distinct()
                .ToList();

            List<int> vigentesNuevasPlanes = paciente.Coberturas
                .Where(c => c.Plan != null && c.PlanID.HasValue)
                .Select(c => c.PlanID.Value)
                .Distinct()
                .ToList();

            // The union of insurer and plan IDs decides what survives. For example, stored {10,
            // 20}, insurers {10, 30} and plans {40} delete 20 and insert 30 and 40.
            HashSet<int> vigentesNuevos = new HashSet<int>(vigentesNuevasFinanciadores.Concat(vigentesNuevasPlanes));
            HashSet<int> actualesIds = new HashSet<int>(relacionesActuales.Select(r => r.EntityRolID.Value));

            // Deletion matches on the EntityRolID alone, whatever RelationID label the stored link
            // carries.
            foreach (var rel in relacionesActuales.Where(r => !vigentesNuevos.Contains(r.EntityRolID.Value)))
            {
                entityRolRelationRepository.Delete(rel.EntityRolID.Value, rel.EntityRolIDRelated.Value);
            }

            // An insurer ID already present among current links is not inserted again, even if its
            // stored link has the plan label.
            foreach (int id in vigentesNuevasFinanciadores.Where(id => !actualesIds.Contains(id)))
            {
                entityRolRelationRepository.Insert(new EntityRolRelation
                {
                    EntityRolID = id,
                    EntityRolIDRelated = paciente.EntRoleID,
                    RelationID = "Asegura a ",
                    DateFrom = DateTime.Now.Date,
                    Dateto = null
                });
            }

            // Plan links get the same today-to-open-ended dates as insurer links. An ID present in
            // both lists and absent from current links is inserted under each label.
            foreach (int id in vigentesNuevasPlanes.Where(id => !actualesIds.Contains(id)))
            {
                entityRolRelationRepository.Insert(new EntityRolRelation
                {
                    EntityRolID = id,
                    EntityRolIDRelated = paciente.EntRoleID,
                    RelationID = "Plan de   ",
                    DateFrom = DateTime.Now.Date,
                    Dateto = null
                });
            }


            // The returned result holds the entity-relation changes only; role-level changes are
            // applied but not reported.
            return output;
        }


        /// <summary>
        /// Makes sure the patient has a single external-system relation covering the given day,
        /// defaulting to today, whose XML carries the given external ID.
        /// </summary>
        public void UpdateSistemaExternoRelations(
                                string sistemaExternoEntityID,
                                string pacienteEntityID,
                                string externalID,
                                DateTime? fecha = null)
        {
            // The time part of a supplied date is dropped, so any moment on a day looks up that
            // same day.
            DateTime fechaCandidata = fecha == null ? DateTime.Today : fecha.GetValueOrDefault().Date;
            WebfeelRepository repo = new WebfeelRepository(_dbContext);

            // Searches with the candidate day as DateFrom and the following day as DateTo, for the
            // patient role only.
            var relacionesExistentes = repo.EntityRelations.Get(
                EntityID: sistemaExternoEntityID,
                RolID: (int)Roles.SistemaExterno,
                EntityRelatedID: pacienteEntityID,
                RolRelatedID: (int)Roles.Paciente,
                RelationType: RelationTypes.SistemaExternoPaciente,
                DateFrom: fechaCandidata,
                DateTo: fechaCandidata.AddDays(1));

            // With nothing found, a new relation is inserted. XDocument builds its XML, so the
            // external ID is escaped as element text. Its DateFrom is today rather than the
            // candidate day.
            if (!relacionesExistentes.Any())
            {
                repo.EntityRelations.Insert(new EntityRelation()
                {
                    EntityID = sistemaExternoEntityID,
                    RolID = (int)Roles.SistemaExterno,
                    EntityRelatedID = pacienteEntityID,
                    RolRelatedID = (int)Roles.Paciente,
                    RelationType = RelationTypes.SistemaExternoPaciente,
                    DateFrom = DateTime.Today,
                    XMLData = new XDocument(new XElement(@"EntityRelation", new XElement(@"ExternalID", externalID))).ToString()
                });
                // The insert path ends here; the cleanup and XML edit below apply only to existing
                // rows.
                return;
            }

            // Every match after the first is deleted, so later lookups see at most one relation
            // for that day window.
            IEnumerable<EntityRelation> rs = relacionesExistentes.Skip(1);
            repo.EntityRelations.Delete(rs.Select(r => r.IdRelation));
            EntityRelation relacion = relacionesExistentes.FirstOrDefault();
            bool needsUpdate = false;
            XDocument doc = null;
            XElement externalIDNode = null;
            // Empty XMLData gets a fresh root and is marked for saving even if the ID would match
            // nothing.
            if (string.IsNullOrWhiteSpace(relacion.XMLData))
            {
                doc = new XDocument(new XElement(@"EntityRelation"));
                needsUpdate = true;
            }
            else
            {
                // Parse throws on XMLData that is not well-formed XML.
                doc = XDocument.Parse(relacion.XMLData);
            }

            // The absolute path finds the node only under a root named EntityRelation.
            externalIDNode = doc.XPathSelectElement(@"/EntityRelation/ExternalID");

            // With the node missing, an empty ExternalID element is appended to whatever root the
            // document has.
            if (externalIDNode == null)
            {
                externalIDNode = new XElement(@"ExternalID");
                doc.Root.Add(externalIDNode);
                needsUpdate = true;
            }

            // A freshly added node has an empty value, so any non-empty ID is written into it. A
            // stored "A" with incoming "A" changes nothing.
            if (externalID != externalIDNode.Value)
            {
                externalIDNode.Value = externalID;
                needsUpdate = true;
            }

            // Only a real change to the XML causes a database update, so repeated calls with the
            // same ID do no write.
            if (needsUpdate)
            {
                relacion.XMLData = doc.ToString();
                repo.EntityRelations.Update(relacion);
            }

        }

        /// <summary>
        /// Read once from the application configuration when the class is first initialized and
        /// shared by all instances.
        /// </summary>
        private static DatosPersonalesXmlPaths _paths = AppConfig.Instance.DatosPersonalesXmlPaths;
    }
}
