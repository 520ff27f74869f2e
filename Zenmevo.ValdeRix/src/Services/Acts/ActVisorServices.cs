/*
 * Reads a patient's acts and their ActRel links and turns them into records for a document viewer:
 * a flat list, one page of headers with one level of children, or a paged tree of any depth.
 * GetAll and GetAllPaginated follow the same steps: load acts, load the relations for their IDs,
 * look up professionals by the Usuario-role participation, then map each visible act with its
 * direct relation targets as Hijos. GetDocumentTreePaginated drops acts that are targets of
 * RelTypeID 2 relations and gives each remaining target one canonical parent. It then picks and
 * pages roots, walks each root's branch with further relation lookups, and builds nodes
 * recursively. ActualizarActo rewrites a study act's XML with a new token and a date eight months
 * ahead and saves it. The asynchronous relation calls are all waited on synchronously.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.ValdeRix.Services.Acts
{
    /// <summary>
    /// Every repository and the relation reader are created from the single DBContext given to the
    /// constructor, so all lookups in this class share that context.
    /// </summary>
    public class ActVisorServices : ServiceWithDbContext
    {
        private readonly ActRepository _ActRepository;
        private readonly ActRelsIO _ActRelsIO;
        private readonly IImagesTokenService _imagesSvc;
        private readonly EntityRoleRepository _RoleRepository;
        private readonly EntityRelationRepository _RelationRepository;

        /// <summary>
        /// The image token service parameter is optional and may be null; it is only stored here.
        /// ActRelsIO is built from the context's connection.
        /// </summary>
        public ActVisorServices(DBContext dBContext, IImagesTokenService imagesSvc = null) : base(dBContext)
        {
            _RoleRepository = new EntityRoleRepository(dBContext);
            _RelationRepository = new EntityRelationRepository(dBContext);
            _ActRepository = new ActRepository(dBContext);
            _ActRelsIO = new ActRelsIO(dBContext.Connection, null);
            _imagesSvc = imagesSvc;
        }



        /// <summary>
        /// Returns one header per visible act of the patient. A child is any other act in the same
        /// result set that an ActRel names as the target of the header's act, so targets outside
        /// the patient's filtered set are not shown. Type 106374 acts are further limited to those
        /// whose Author participation matches userLoggedMedico.
        /// </summary>
        public IEnumerable<ActVisorHeader> GetAll(int paciente, IEnumerable<int?> actTypeIDs, int? userLoggedMedico = null)
        {
            WebfeelRepository webfeelRepository = new WebfeelRepository(_dbContext);
            List<ActVisorHeader> items = new List<ActVisorHeader>();
            // ToList runs the query once, so the repeated Any, Select and per-act Where calls
            // below reuse the same list instead of querying again.
            IEnumerable<Act> acts = webfeelRepository.Acts.GetFilteredWithParticipation(paciente, null, null, actTypeIDs).OrderByDescending(a => a.ActDateFrom).ToList();
            var actIds = acts.Select(x => x.ActID);
            // Relations are fetched before the emptiness check, so this call also runs when the
            // patient has no acts, with an empty ID list.
            List<ActRel> ActRelationRecetas = _ActRelsIO.GetByActIds(actIds).GetAwaiter().GetResult();
            if (acts.Any())
            {
                // Only Usuario-role participations are gathered, and Distinct keeps each EntRoleID
                // once for the single GetMany call.
                var roleIds = acts.SelectMany(a => a.Participation.Where(p => p.PersonRole.RoleID == (int)Enums.Roles.Usuario)).Select(p => p.EntRoleID).Distinct().ToList();
                // Keyed by EntRoleID so that each header's professional can be read directly from
                // its Usuario participation's role ID.
                Dictionary<int, Profesional> profesionales = webfeelRepository.Profesionales.GetMany(roleIds)
                   .ToDictionary(p => p.EntRoleID, p => p);


                // An act passes if its type's EstadoRegistroID is 'A', or if its type ID is
                // ATTACHMENTS, 106371, 303 or 106374, whatever that type's status is.
                foreach (var act in acts.Where(a => a.ActType.EstadoRegistroID == 'A' || a.ActTypeID == (int)ActTypes.ATTACHMENTS || a.ActTypeID == 106371 || a.ActTypeID == 303 || a.ActTypeID == 106374))
                {
                    // Targets are picked from the whole act list, so an act can be both a header
                    // and a child of another header. Example: with relation A→B and both A and B
                    // in acts, B is listed under A and also appears as its own header.
                    var hijos = acts.Where(a => ActRelationRecetas.Where(h => h.ActIDOrigin == act.ActID).Select(ar => ar.ActIDTarget).Contains(a.ActID));
                    string actTypeDesc = null;


                    // For type 303 the description is the text of the first /ACT/TipoDeInforme
                    // element. If there is none, actTypeDesc stays null and the type's own
                    // description is used later.
                    if (act.ActTypeID == 303)
                    {
                        var tipoInformeElement = act.XMLData.XPathSelectElements("/ACT/TipoDeInforme").FirstOrDefault();
                        if (tipoInformeElement != null)
                        {
                            actTypeDesc = tipoInformeElement.Value;
                        }
                    }
                    else if (act.ActTypeID == (int)ActTypes.ATTACHMENTS || act.ActTypeID == 106371)
                    {
                        // Attachment types read the first /ACT/Files/File element, else the /ACT
                        // root itself. Its FileDesc and FileName children are joined with " - ",
                        // and a missing child leaves that side empty, e.g. " - scan.pdf".
                        var fileElement = act.XMLData.XPathSelectElements("/ACT/Files/File").FirstOrDefault();

                        if (fileElement == null)
                        {
                            fileElement = act.XMLData.XPathSelectElements("/ACT").FirstOrDefault();
                        }

                        actTypeDesc = $"{fileElement.Element("FileDesc")?.Value} - {fileElement.Element("FileName")?.Value}";
                    }
                    else if (act.ActTypeID == 106374)
                    {
                        var esPropia = false;
                        // Studies are shown only when the logged-in doctor matches the
                        // Author participation. With no doctor given, only studies that have
                        // no such participation match, since both sides are null.
                        var autorEntRoleID = act.Participation.FirstOrDefault(p => p.ParticipationType == (int)DefaultTypes.ParticipationType.Author)?.EntRoleID;

                        if (userLoggedMedico != autorEntRoleID)
                        {
                            continue;
                        }

                        XDocument xmlData = act.XMLData;
                        string studyId = xmlData.XPathSelectElement("/ACT/StudyId")?.Value;
                        string token = xmlData.XPathSelectElement("/ACT/Token")?.Value;
                        string date = xmlData.XPathSelectElement("/ACT/TokenDate")?.Value;
                        // TryParse leaves inhibido false when the element is missing or is not a
                        // boolean text; case is ignored, so "True" and "true" both parse.
                        bool.TryParse(xmlData.XPathSelectElement("/ACT/Inhibido")?.Value, out bool inhibido);

                        var expirationDate = xmlData.XPathSelectElement("/ACT/ExpirationDate")?.Value ?? xmlData.XPathSelectElement("/ACT/TokenExpirationDate")?.Value ?? xmlData.XPathSelectElement("/ACT/TokenDate")?.Value;

                        // ParseExact accepts only a two-digit day and month and a four-digit year.
                        // A missing ReadableDate falls back to the literal here, and any other
                        // format throws FormatException for the whole call.
                        var studiesResponse = new ActImageDTO
                        {
                            Professional = xmlData.XPathSelectElement("/ACT/Professional")?.Value,
                            Title = xmlData.XPathSelectElement("/ACT/Desc")?.Value,
                            Token = xmlData.XPathSelectElement("/ACT/Token")?.Value,
                            Date = DateTime.ParseExact(xmlData.XPathSelectElement("/ACT/ReadableDate")?.Value ?? "01/01/1900", "dd/MM/yyyy", CultureInfo.InvariantCulture),
                            StudyId = xmlData.XPathSelectElement("/ACT/StudyId")?.Value,

                        };

                        // Study headers take the professional, title and token from the act's XML
                        // rather than from participations, and always get an empty child list. The
                        // continue below skips the generic header.
                        items.Add(new ActVisorHeader
                        {
                            ActID = act.ActID,
                            Categoria = !string.IsNullOrEmpty(act.ActType.Categoria) ? act.ActType.Categoria : "",
                            LastUpdateDT = act.LastUpdateDT,
                            Profesional = studiesResponse.Professional,
                            ActTypeID = act.ActType.ActTypeID,
                            ActTypeDesc = $"{studiesResponse.Title} ({studiesResponse.Professional})",
                            ActTypePathJson = act.ActType.ActTypePathJson,
                            RendererType = act.ActType.RendererType,
                            Token = studiesResponse.Token,
                            Date = studiesResponse.Date,
                            Title = studiesResponse.Title,
                            StudyId = studiesResponse.StudyId,
                            Hijos = new List<ActDTO>(),
                            Inhibido = inhibido
                        });

                        continue;
                    };

                    // Profesional is the FullName of the act's Usuario-role participant, or null
                    // when there is none. Hijos is null, not an empty list, when there are no
                    // children, and is filled by the loop that follows.
                    var actVisorHeader = new ActVisorHeader
                    {
                        ActID = act.ActID,
                        Categoria = !string.IsNullOrEmpty(act.ActType.Categoria) ? act.ActType.Categoria : "",
                        LastUpdateDT = act.LastUpdateDT,
                        Profesional = act.Participation.Any(p => p.PersonRole.RoleID == (int)Enums.Roles.Usuario) ? profesionales[act.Participation.SingleOrDefault(p => p.PersonRole.RoleID == (int)Enums.Roles.Usuario).EntRoleID].FullName : null,
                        ActTypeID = act.ActType.ActTypeID,
                        ActTypeDesc = actTypeDesc != null ? actTypeDesc : act.ActType.ActTypeDesc,
                        ActTypePathJson = act.ActType.ActTypePathJson,
                        RendererType = act.ActType.RendererType,
                        Hijos = hijos.Any() ? new List<ActDTO>() : null,
                    };

                    // hijos is a lazy query, so it runs again here. Each child keeps only its type
                    // fields, ID and LastUpdateDT.
                    foreach (var item in hijos)
                    {
                        actVisorHeader.Hijos.Add(new ActDTO
                        {
                            ActID = item.ActID,
                            ActTypeDesc = item.ActType.ActTypeDesc,
                            ActTypeID = item.ActTypeID,
                            ActTypePathJson = item.ActType.ActTypePathJson,
                            LastUpdateDT = item.LastUpdateDT,
                            RendererType = item.ActType.RendererType,

                        });
                    }
                    items.Add(actVisorHeader);
                }
        
            }

            // Only type 106374 headers set Date in this method. LINQ ordering is stable, so
            // headers with equal Date keep the ActDateFrom-descending order of the act query.
            items = items.OrderByDescending(v => v.Date).ToList();

            return items;
        }




  
        /// <summary>
        /// Copies the study values from the act's XML, then replaces the token with resposeToken
        /// and the date with now plus eight months. A new Act built from the old one is stored
        /// through UpdateAsync and returned. Act fields not listed in its initializer, such as
        /// Participation, are not carried over.
        /// </summary>
        public async Task<Act> ActualizarActo(Act act, string resposeToken)
        {
            XDocument xmlData = act.XMLData;
            // Date is parsed here only to be overwritten below, but ReadableDate must still be in
            // dd/MM/yyyy form, or ParseExact throws before any update happens.
            var studiesResponse = new ActImageDTO
            {
                Professional = xmlData.XPathSelectElement("/ACT/Professional")?.Value,
                Title = xmlData.XPathSelectElement("/ACT/Desc")?.Value,
                Token = xmlData.XPathSelectElement("/ACT/Token")?.Value,
                StudyId = xmlData.XPathSelectElement("/ACT/StudyId")?.Value,
                Date = DateTime.ParseExact(xmlData.XPathSelectElement("/ACT/ReadableDate")?.Value ?? "01/01/1900", "dd/MM/yyyy", CultureInfo.InvariantCulture),
            };

            studiesResponse.Token = resposeToken;
            // DateTime.Now is local time. AddMonths clamps the day to the length of the target
            // month, so a day-31 date moved into a 30-day month lands on the 30th.
            studiesResponse.Date = DateTime.Now.AddMonths(8);

            // The new XMLData holds only these five elements, so no other element of the old XML
            // is carried over.
            XDocument xDocument = new XDocument(
                new XElement("ACT",
                    new XElement("Professional", studiesResponse.Professional),
                    new XElement("Desc", studiesResponse.Title),
                    new XElement("ReadableDate", studiesResponse.Date.ToString("dd/MM/yyyy")),
                    new XElement("StudyId", studiesResponse.StudyId),
                    new XElement("Token", studiesResponse.Token)));

            // The consolidated string holds the same values as xDocument, plus a TokenDate element
            // placed inside ReadableDate. TokenDate comes from a second DateTime.Now call with the
            // same eight-month offset.
            string xmlConsolidated = "<ACT> <Professional>" + studiesResponse.Professional + "</Professional>" +
                "<Desc>" + studiesResponse.Title + "</Desc>" +
                "<ReadableDate>" + studiesResponse.Date.ToString("dd/MM/yyyy") + "<TokenDate>" + 
                DateTime.Now.AddMonths(8).ToString("dd/MM/yyyy") + "</TokenDate></ReadableDate>" +
                "<StudyId>" + studiesResponse.StudyId + "</StudyId>" +
                "<Token>" + studiesResponse.Token + "</Token>" +
                "</ACT>";



            Act actUpdate = new Act
            {
                ActID = act.ActID,
                ActTypeID = act.ActTypeID,
                ActType = act.ActType,
                ActMood = act.ActMood,
                ActConsolidatedXML = xmlConsolidated,
                ActDateFrom = act.ActDateFrom,
                ActDateTo = act.ActDateTo,
                CreationDT = act.CreationDT,
                LastUpdateDT = DateTime.Now,
                ExternalAct = act.ExternalAct,
                XMLData = xDocument,
                XSDPath = act.XSDPath,
            };

            // UpdateAsync is awaited before returning, so the caller gets the act only after the
            // repository call completes.
            await _ActRepository.UpdateAsync(actUpdate);
            return actUpdate;
        }

        private string GetXmlDataFromEntRoleID(int entRoleId)
        {
            // Throws if the role has no entity, or if no relation with role Profesional and
            // related role Paciente exists. Only the first relation's XMLData is returned.
            var entityId = _RoleRepository.GetEntityID<EntityRole>(entRoleId);
            
            // GetEntityID returns the entity ID as a string, and an empty or whitespace value is
            // treated as no match.
            if (string.IsNullOrWhiteSpace(entityId))
            {
                throw new Exception($"No existe EntityRole con EntRoleID = {entRoleId}");
            }


            var relation = _RelationRepository.Get(entityId, (int)Enums.Roles.Profesional, RolRelatedID: (int)Enums.Roles.Paciente).FirstOrDefault();

            if(relation == null)
            {
                throw new Exception("No se encontró EntityRelation con esos parámetros");
            }

            return relation.XMLData;
        }

        /// <summary>
        /// Uses the same mapping as GetAll but without the 106374 study branch or the doctor
        /// filter, over one page returned by the repository's paged query. page and pageSize are
        /// passed through as given, and items keep the order that query returns. Total is the count
        /// the query reports, so acts on the page that the visibility filter drops still count
        /// toward it.
        /// </summary>
        public ActVisorPagedResult GetAllPaginated(
    int paciente,
    IEnumerable<int?> actTypeIDs,
    int page = 1,
    int pageSize = 20)
        {
            WebfeelRepository webfeelRepository = new WebfeelRepository(_dbContext);
            var actsRepo = webfeelRepository.Acts;

            // 1) Traer página paginada + total (SP v2)
            var (actsPage, total) = actsRepo
                .GetFilteredWithParticipationPaginatedV2(
                    EntRoleID: paciente,
                    ActTypeIDs: actTypeIDs,
                    page: page,
                    pageSize: pageSize);

            // Materialised once so that Any, Select and the mapping loop all reuse the same list.
            var acts = actsPage.ToList();

            // Si no hay resultados, devolvemos coherente
            if (!acts.Any())
            {
                // Total keeps the reported count even when this page has no rows.
                return new ActVisorPagedResult
                {
                    Items = new List<ActVisorHeader>(),
                    Total = total,
                    Page = page,
                    PageSize = pageSize
                };
            }

            // 2) Hijos: traer SOLO ids de target relacionados a actos de la página (y no ya incluidos)
            var pageActIds = acts.Select(x => x.ActID);
            // pageActIds is lazy over the list, and the Contains call below walks it once per
            // relation.
            var relations = _ActRelsIO.GetByActIds(pageActIds).GetAwaiter().GetResult();

            // Targets already on the page are skipped because those acts are already loaded, so
            // only outside targets are fetched. Example: a page holding A and B, with relations
            // A→B and A→C, gives childIds [C].
            var childIds = relations
                .Select(r => r.ActIDTarget)
                .Where(targetId => !pageActIds.Contains(targetId))
                .Distinct()
                .ToList();

            // Acá se re-hidratan hijos (lo que queremos mostrar dentro del árbol).
            var childActs = new List<Act>();
            if (childIds.Any())
            {
                // GetByActIds gets no patient argument, so outside children are looked up by ID
                // alone.
                childActs = webfeelRepository.Acts
                    .GetByActIds(childIds)
                    .ToList();
            }

            // Unimos padres + hijos para poder construir jerarquía
            var actsForHydration = acts.Concat(childActs).ToList();

            // 3) Profesionales relevantes
            var roleIds = acts
                .Where(a => a.Participation.Any(p => p.PersonRole.RoleID == (int)Enums.Roles.Usuario))
                .Select(a => a.Participation.SingleOrDefault(p => p.PersonRole.RoleID == (int)Enums.Roles.Usuario).EntRoleID)
                .Distinct()
                .ToList();

            Dictionary<int, Profesional> profesionales = webfeelRepository.Profesionales
                .GetMany(roleIds)
                .ToDictionary(p => p.EntRoleID, p => p);

            // 4) Mapeo a VM (solo padres paginados como raíz)
            var items = new List<ActVisorHeader>();

            // Same visibility rule as GetAll except that 106374 is not listed, so acts of that
            // type appear only when their type status is 'A', and they go through the generic
            // mapping.
            foreach (var act in acts.Where(a =>
                a.ActType.EstadoRegistroID == 'A' ||
                a.ActTypeID == (int)ActTypes.ATTACHMENTS || a.ActTypeID == 106371 || a.ActTypeID == 303))
            {
                // Children are drawn from page acts plus loaded outside acts. A target that
                // GetByActIds did not return is simply absent from Hijos.
                var hijos = actsForHydration.Where(a =>
                    relations.Where(h => h.ActIDOrigin == act.ActID)
                             .Select(ar => ar.ActIDTarget)
                             .Contains(a.ActID));

                string actTypeDesc = null;

                if (act.ActTypeID == 303)
                {
                    var tipoInformeElement = act.XMLData.XPathSelectElements("/ACT/TipoDeInforme").FirstOrDefault();
                    if (tipoInformeElement != null)
                    {
                        actTypeDesc = tipoInformeElement.Value;
                    }
                }
                else if (act.ActTypeID == (int)ActTypes.ATTACHMENTS || act.ActTypeID == 106371)
                {
                    var fileElement = act.XMLData.XPathSelectElements("/ACT/Files/File").FirstOrDefault();
                    if (fileElement == null)
                    {
                        fileElement = act.XMLData.XPathSelectElements("/ACT").FirstOrDefault();
                    }

                    actTypeDesc = $"{fileElement.Element("FileDesc")?.Value} - {fileElement.Element("FileName")?.Value}";
                }

                var actVisorHeader = new ActVisorHeader
                {
                    ActID = act.ActID,
                    Categoria = string.IsNullOrEmpty(act.ActType.Categoria) ? "" : act.ActType.Categoria,
                    LastUpdateDT = act.LastUpdateDT,
                    Profesional = act.Participation.Any(p => p.PersonRole.RoleID == (int)Enums.Roles.Usuario)
                        ? profesionales[act.Participation.SingleOrDefault(p => p.PersonRole.RoleID == (int)Enums.Roles.Usuario).EntRoleID].FullName
                        : null,
                    ActTypeID = act.ActType.ActTypeID,
                    ActTypeDesc = actTypeDesc ?? act.ActType.ActTypeDesc,
                    ActTypePathJson = act.ActType.ActTypePathJson,
                    RendererType = act.ActType.RendererType,
                    Hijos = hijos.Any() ? new List<ActDTO>() : null,
                };

                foreach (var item in hijos)
                {
                    actVisorHeader.Hijos.Add(new ActDTO
                    {
                        ActID = item.ActID,
                        ActTypeDesc = item.ActType.ActTypeDesc,
                        ActTypeID = item.ActTypeID,
                        ActTypePathJson = item.ActType.ActTypePathJson,
                        LastUpdateDT = item.LastUpdateDT,
                        RendererType = item.ActType.RendererType,
                    });
                }

                items.Add(actVisorHeader);
            }

            return new ActVisorPagedResult
            {
                Items = items,
                Total = total,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Builds a tree in which each document appears at most once per page. page is raised to at
        /// least 1, and a pageSize outside 1..100 becomes 20 (e.g. 0 or 250 gives 20). Roots are
        /// chosen over the patient's whole visible set and paged before their branches are loaded,
        /// so Total counts roots, not nodes.
        /// </summary>
        public DocumentTreePagedResult GetDocumentTreePaginated(
            int paciente,
            IEnumerable<int?> actTypeIDs,
            int page = 1,
            int pageSize = 20)
        {
            page = page < 1 ? 1 : page;
            pageSize = pageSize < 1 || pageSize > 100 ? 20 : pageSize;

            var webfeelRepository = new WebfeelRepository(_dbContext);
            var actsRepo = webfeelRepository.Acts;

            // Every visible act of the patient is loaded, not just one page, because deciding
            // which acts are roots needs all relations in view.
            var allVisibleActs = actsRepo
                .GetFilteredWithParticipation(paciente, null, null, actTypeIDs)
                .Where(IsVisibleDocument)
                .ToList();

            if (!allVisibleActs.Any())
            {
                return EmptyDocumentTreeResult(page, pageSize);
            }

            var visibleActIds = allVisibleActs
                .Select(act => act.ActID)
                .Distinct()
                .ToList();

            // The relations found here are filtered below on both ActIDOrigin and ActIDTarget
            // against the visible set, so they can name acts outside it.
            var relationsInvolvingVisibleActs = _ActRelsIO
                .GetInvolvingActIds(visibleActIds)
                .GetAwaiter()
                .GetResult();

            // Un acto con RelTypeID=2 es soporte histórico: no puede ser raíz de su árbol.
            var historicalActIds = new HashSet<string>(
                relationsInvolvingVisibleActs
                    .Where(relation => relation.RelTypeID == 2)
                    .Select(relation => relation.ActIDTarget));

            // Historical targets are removed, and repeated ActIDs are collapsed to their first
            // occurrence, which ToDictionary needs to avoid a duplicate-key exception.
            var currentRootCandidates = allVisibleActs
                .Where(act => !historicalActIds.Contains(act.ActID))
                .GroupBy(act => act.ActID)
                .Select(group => group.First())
                .ToDictionary(act => act.ActID, act => act);

            if (!currentRootCandidates.Any())
            {
                return EmptyDocumentTreeResult(page, pageSize);
            }

            // This first canonical map covers candidates only, so relations to or from historical
            // or filtered-out acts are ignored.
            var canonicalChildrenByParent = BuildCanonicalRelations(currentRootCandidates, relationsInvolvingVisibleActs);

            // Todo destino de una relación no histórica dentro del conjunto filtrado queda excluido
            // de las raíces iniciales; los anclados desde actos fuera del conjunto no se agregan como huérfanos.
            var nonHistoricalTargetIds = new HashSet<string>(
                relationsInvolvingVisibleActs
                    .Where(relation =>
                        relation.RelTypeID != 2 &&
                        currentRootCandidates.ContainsKey(relation.ActIDTarget))
                    .Select(relation => relation.ActIDTarget));

            // This is the subset of those targets whose origin is not a candidate. Their branches
            // are marked reachable separately, so none of them become orphan roots, and since they
            // are targets they are not initial roots either.
            var someoneElsesAnchoredTargetIds = new HashSet<string>(
                relationsInvolvingVisibleActs
                    .Where(relation =>
                        relation.RelTypeID != 2 &&
                        currentRootCandidates.ContainsKey(relation.ActIDTarget) &&
                        !currentRootCandidates.ContainsKey(relation.ActIDOrigin))
                    .Select(relation => relation.ActIDTarget));

            // Returns every root in date order, so paging is a plain Skip/Take. Example: page 3
            // with pageSize 20 skips 40 roots and takes up to 20.
            var allRootCandidates = FindDocumentRoots(
                currentRootCandidates,
                canonicalChildrenByParent,
                nonHistoricalTargetIds,
                someoneElsesAnchoredTargetIds);
            var rootsForPage = allRootCandidates
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            // Las raíces de la página se cargan como ramas completas antes de reconstruir el árbol.

            var branchData = LoadCompleteDocumentBranches(webfeelRepository, rootsForPage, paciente);
            // Professionals are looked up for every act in the loaded branches, not only for the
            // roots.
            var professionals = GetProfessionalsByRole(webfeelRepository, branchData.Acts.Values);
            // The map is rebuilt over branch acts and relations. It can differ from the first map
            // because branch loading follows relations to acts outside the filtered set.
            var childrenByParent = BuildCanonicalRelations(branchData.Acts, branchData.Relations);
            // emittedActIds is shared across the page's roots, so an act reachable from two roots
            // is emitted only under the first root built. The path set, by contrast, starts fresh
            // for each root.
            var emittedActIds = new HashSet<string>();

            var items = rootsForPage
                .Select(root => BuildDocumentTreeNode(
                    root.ActID,
                    branchData.Acts,
                    childrenByParent,
                    professionals,
                    new HashSet<string>(),
                    emittedActIds))
                .Where(node => node != null)
                .ToList();

            return new DocumentTreePagedResult
            {
                Items = items,
                Total = allRootCandidates.Count,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Walks breadth-first from the page roots along relations that are neither RelTypeID 2 nor
        /// self-loops, with one GetByActIds call per wave of new IDs. visited holds every ID ever
        /// queued, and explored holds every ID already sent to the query, so each act is queried at
        /// most once and cycles end. Relations are kept once per origin, target and type.
        /// </summary>
        private DocumentBranchData LoadCompleteDocumentBranches(WebfeelRepository webfeelRepository, IEnumerable<Act> roots, int patientEntRoleId)
        {
            var rootList = roots.ToList();
            var visited = new HashSet<string>(rootList.Select(root => root.ActID));
            var explored = new HashSet<string>();
            var to_explore = new Queue<string>(visited);
            var relations = new List<ActRel>();
            var seenRelations = new HashSet<string>();

            // Each outer pass drains the queue into one batch. Targets found while handling that
            // batch are queued for the next pass.
            while (to_explore.Count > 0)
            {
                var actIdsToExplore = new List<string>();

                while (to_explore.Count > 0)
                {
                    var actId = to_explore.Dequeue();

                    if (explored.Add(actId))
                    {
                        actIdsToExplore.Add(actId);
                    }
                }

                // The queue is already empty here, so continue ends the loop.
                if (!actIdsToExplore.Any())
                {
                    continue;
                }

                // Only ActIDTarget is followed from the returned relations; which end GetByActIds
                // matches on is left to that call.
                var relationsInBranch = _ActRelsIO
                    .GetByActIds(actIdsToExplore)
                    .GetAwaiter()
                    .GetResult()
                    .Where(relation =>
                        relation.RelTypeID != 2 &&
                        relation.ActIDOrigin != relation.ActIDTarget);

                foreach (var relation in relationsInBranch)
                {
                    // Example key: origin A, target B and type 1 give "A|B|1".
                    var relationKey = relation.ActIDOrigin + "|" + relation.ActIDTarget + "|" + relation.RelTypeID;

                    if (seenRelations.Add(relationKey))
                    {
                        relations.Add(relation);
                    }

                    // A target is followed even when its relation was a duplicate, but visited
                    // stops it from being queued a second time.
                    if (visited.Add(relation.ActIDTarget))
                    {
                        to_explore.Enqueue(relation.ActIDTarget);
                    }
                }
            }

            // Los actos alcanzados fuera de las raíces solo se conservan si el paciente participa en ellos.
            var missingActIds = visited.Except(rootList.Select(root => root.ActID)).ToList();
            // All acts reached beyond the roots are loaded by ID in one call.
            var missingActs = missingActIds.Any()
                ? webfeelRepository.Acts.GetByActIds(missingActIds)
                : Enumerable.Empty<Act>();
            // Acts with no type or no participations are dropped as well. A dropped act stays out
            // of the dictionary, so BuildCanonicalRelations ignores its relations and the acts
            // below it cannot be reached through it.
            var activeActs = missingActs.Where(act =>
                act?.ActType != null &&
                act.Participation != null &&
                act.Participation.Any(participation =>
                    participation.EntRoleID == patientEntRoleId));

            // Roots come first in the concatenation, so when an ActID is shared, the root's
            // instance is kept.
            var combinedActs = rootList.Concat(activeActs)
                .GroupBy(act => act.ActID)
                .Select(group => group.First())
                .ToDictionary(act => act.ActID);

            return new DocumentBranchData
            {
                Acts = combinedActs,
                Relations = relations
            };
        }

        /// <summary>
        /// Same rule as the paged header filter, plus a null check on the act and its type. Type
        /// 106374 acts are visible only when their status is 'A'.
        /// </summary>
        private static bool IsVisibleDocument(Act act)
        {
            return act?.ActType != null
                && (act.ActType.EstadoRegistroID == 'A'
                    || act.ActTypeID == (int)ActTypes.ATTACHMENTS
                    || act.ActTypeID == 106371
                    || act.ActTypeID == 303);
        }

        /// <summary>
        /// Total is 0 here even when the patient has acts, for example when every visible act is a
        /// historical target.
        /// </summary>
        private static DocumentTreePagedResult EmptyDocumentTreeResult(int page, int pageSize)
        {
            return new DocumentTreePagedResult
            {
                Items = new List<DocumentTreeNode>(),
                Total = 0,
                Page = page,
                PageSize = pageSize
            };
        }

        private static Dictionary<int, Profesional> GetProfessionalsByRole(
            WebfeelRepository webfeelRepository,
            IEnumerable<Act> acts)
        {
            // This takes the first Usuario-role participation and tolerates a null Participation
            // or PersonRole. It does not throw when there are several.
            var roleIds = acts
                .Select(act => act.Participation?.FirstOrDefault(p => p.PersonRole?.RoleID == (int)Enums.Roles.Usuario))
                .Where(participation => participation != null)
                .Select(participation => participation.EntRoleID)
                .Distinct()
                .ToList();

            // Grouping by EntRoleID keeps the first professional for each role ID, so duplicate
            // rows from GetMany do not make ToDictionary throw.
            return webfeelRepository.Profesionales
                .GetMany(roleIds)
                .GroupBy(professional => professional.EntRoleID)
                .ToDictionary(group => group.Key, group => group.First());
        }

        /// <summary>
        /// Holds the result of branch loading: acts keyed by ActID, and the distinct relations
        /// found during the walk. These relations may name acts that were dropped from Acts.
        /// </summary>
        private sealed class DocumentBranchData
        {
            public Dictionary<string, Act> Acts { get; set; }

            public List<ActRel> Relations { get; set; }
        }

        /// <summary>
        /// Every act key gets an entry, possibly an empty list, so lookups on any known act
        /// succeed. Relations whose origin or target is unknown are skipped, as are self-loops and
        /// RelTypeID 2. Example: if B is targeted by A, which has the newer ActDateFrom, and by C,
        /// only A→B is kept.
        /// </summary>
        private static Dictionary<string, List<string>> BuildCanonicalRelations(
            IReadOnlyDictionary<string, Act> acts,
            IEnumerable<ActRel> relations)
        {
            var childrenByParent = acts.Keys.ToDictionary(actId => actId, actId => new List<string>());

            // Cada destino queda con un único padre: el origen más reciente, con desempate determinista por IDs.
            var seenRelations = new HashSet<string>();
            foreach (var relation in relations
                .Where(relation =>
                    relation.RelTypeID != 2 &&
                    acts.ContainsKey(relation.ActIDOrigin) &&
                    acts.ContainsKey(relation.ActIDTarget) &&
                    relation.ActIDOrigin != relation.ActIDTarget)
                .OrderByDescending(relation => acts[relation.ActIDOrigin].ActDateFrom)
                .ThenByDescending(relation => acts[relation.ActIDOrigin].LastUpdateDT)
                .ThenBy(relation => relation.ActIDOrigin)
                .ThenBy(relation => relation.ActIDTarget))
            {
                // The set here tracks targets, not relations: once a target has a parent, later
                // origins for it are skipped.
                if (!seenRelations.Add(relation.ActIDTarget))
                {
                    continue;
                }

                // Within one parent, children end up ordered by ActIDTarget, because all of that
                // parent's relations share the first three sort keys.
                childrenByParent[relation.ActIDOrigin].Add(relation.ActIDTarget);
            }

            return childrenByParent;
        }

        /// <summary>
        /// Initial roots are the acts that are not non-historical targets. Acts reached neither
        /// from an initial root nor from an externally anchored act are then added as orphans in
        /// date order. Example: a cycle A→B→A with no other parent gives no initial root, so
        /// whichever of A or B comes first by date becomes an orphan root, and the other is marked
        /// reachable under it.
        /// </summary>
        private static List<Act> FindDocumentRoots(
            IReadOnlyDictionary<string, Act> acts,
            IReadOnlyDictionary<string, List<string>> childrenByParent,
            ISet<string> nonHistoricalTargetIds,
            IEnumerable<string> externallyAnchoredActIds)
        {
            // Orden estable y clínicamente útil: raíces más nuevas primero, con ID para desempatar.
            var actsOrderedByClinicalDate = acts.Values
                .OrderByDescending(act => act.ActDateFrom)
                .ThenByDescending(act => act.LastUpdateDT)
                .ThenBy(act => act.ActID)
                .ToList();

            var initialRoots = actsOrderedByClinicalDate
                .Where(act => !nonHistoricalTargetIds.Contains(act.ActID))
                .ToList();

            var reachableActIds = new HashSet<string>();

            foreach (var root in initialRoots)
            {
                MarkReachable(root.ActID, childrenByParent, reachableActIds);
            }

            var externallyReachableActIds = new HashSet<string>();

            foreach (var actId in externallyAnchoredActIds)
            {
                MarkReachable(actId, childrenByParent, externallyReachableActIds);
            }

            // orphanRoots is lazy, so each act is checked against reachableActIds only when the
            // loop reaches it, and it sees the marks made by earlier orphans.
            var orphanRoots = actsOrderedByClinicalDate
                .Where(act =>
                    !reachableActIds.Contains(act.ActID) &&
                    !externallyReachableActIds.Contains(act.ActID));

            // roots is the same list object as initialRoots, so orphans are appended after all
            // initial roots.
            var roots = initialRoots;

            // Compatibilidad defensiva para documentos sin relación padre-hijo (por ejemplo PDF/imagen aislados).
            foreach (var orphanRoot in orphanRoots)
            {
                roots.Add(orphanRoot);
                MarkReachable(orphanRoot.ActID, childrenByParent, reachableActIds);
            }

            return roots;
        }

        /// <summary>
        /// Iterative depth-first walk that also marks the root itself. An ID already in visited is
        /// not expanded again, which ends cycles and skips branches marked by earlier calls that
        /// share the same set.
        /// </summary>
        private static void MarkReachable(
            string rootActId,
            IReadOnlyDictionary<string, List<string>> childrenByParent,
            ISet<string> visited)
        {
            var to_explore = new Stack<string>();
            to_explore.Push(rootActId);

            while (to_explore.Count > 0)
            {
                var actId = to_explore.Pop();

                // An ID with no entry in the map is still added to visited but is not expanded.
                if (!visited.Add(actId) || !childrenByParent.TryGetValue(actId, out var childIds))
                {
                    continue;
                }

                foreach (var childId in childIds)
                {
                    to_explore.Push(childId);
                }
            }
        }

        /// <summary>
        /// Returns null for an act missing from the map, an act already on the current path, or an
        /// act already emitted anywhere on the page. emittedActIds is shared and changed by every
        /// call. currentPath is copied for each child, so siblings do not see each other's paths.
        /// </summary>
        private static DocumentTreeNode BuildDocumentTreeNode(
            string actId,
            IReadOnlyDictionary<string, Act> acts,
            IReadOnlyDictionary<string, List<string>> childrenByParent,
            IReadOnlyDictionary<int, Profesional> professionals,
            ISet<string> currentPath,
            ISet<string> emittedActIds)
        {
            // The emitted check comes last, so an act is recorded as emitted only when the other
            // two checks pass.
            if (!acts.TryGetValue(actId, out var act) ||
                currentPath.Contains(actId) ||
                !emittedActIds.Add(actId))
            {
                return null;
            }

            currentPath.Add(actId);

            // Takes the first Usuario-role participant, as GetProfessionalsByRole does, so the
            // name lookup uses the same EntRoleID that was loaded.
            var professional = act.Participation?
                .FirstOrDefault(participation => participation.PersonRole?.RoleID == (int)Enums.Roles.Usuario);

            string professionalName = null;
            if (professional != null && professionals.TryGetValue(professional.EntRoleID, out var professionalEntity))
            {
                professionalName = professionalEntity.FullName;
            }

            var node = new DocumentTreeNode
            {
                ActID = act.ActID,
                ActTypeID = act.ActTypeID,
                ActTypeDesc = GetDocumentDescription(act),
                ActMood = (int)act.ActMood,
                ActDateFrom = act.ActDateFrom,
                LastUpdateDT = act.LastUpdateDT,
                Profesional = professionalName,
                Categoria = act.ActType.Categoria ?? string.Empty,
                ActTypePathJson = act.ActType.ActTypePathJson,
                RendererType = act.ActType.RendererType
            };

            // Children are built in canonical order. A child that returns null, such as one
            // already emitted under an earlier root, is left out.
            if (childrenByParent.TryGetValue(actId, out var childIds))
            {
                foreach (var childId in childIds)
                {
                    var childNode = BuildDocumentTreeNode(
                        childId,
                        acts,
                        childrenByParent,
                        professionals,
                        new HashSet<string>(currentPath),
                        emittedActIds);

                    if (childNode != null)
                    {
                        node.Hijos.Add(childNode);
                    }
                }
            }

            return node;
        }

        /// <summary>
        /// Applies the header methods' description rule but tolerates null XML: type 303 uses
        /// TipoDeInforme, attachment types join FileDesc and FileName, and each missing piece falls
        /// back to the type's ActTypeDesc. Example: an empty FileDesc with FileName "scan.pdf"
        /// gives "scan.pdf", not " - scan.pdf".
        /// </summary>
        private static string GetDocumentDescription(Act act)
        {
            if (act.ActTypeID == 303)
            {
                return act.XMLData?
                    .XPathSelectElements("/ACT/TipoDeInforme")
                    .FirstOrDefault()?
                    .Value ?? act.ActType.ActTypeDesc;
            }

            // Any other type uses the type description directly.
            if (act.ActTypeID != (int)ActTypes.ATTACHMENTS && act.ActTypeID != 106371)
            {
                return act.ActType.ActTypeDesc;
            }

            var fileElement = act.XMLData?
                .XPathSelectElements("/ACT/Files/File")
                .FirstOrDefault();

            if (fileElement == null)
            {
                fileElement = act.XMLData?
                    .XPathSelectElements("/ACT")
                    .FirstOrDefault();
            }

            if (fileElement == null)
            {
                return act.ActType.ActTypeDesc;
            }

            var fileDescription = fileElement.Element("FileDesc")?.Value;
            var fileName = fileElement.Element("FileName")?.Value;
            var joinedName = string.Join(" - ", new[] { fileDescription, fileName }
                .Where(value => !string.IsNullOrWhiteSpace(value)));

            return string.IsNullOrWhiteSpace(joinedName)
                ? act.ActType.ActTypeDesc
                : joinedName;
        }
    }
}
