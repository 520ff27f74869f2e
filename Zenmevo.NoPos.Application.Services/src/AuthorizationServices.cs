#region "usings"
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Zenmevo.Webfeel;
using Zenmevo.ValdeRix;
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.Services.HLServer;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.ValdeRix.Resources;
using NoPos.IO.Methods;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using System.Xml.Linq;
using Zenmevo.NoPos.Models.Operation;
using System.Xml.XPath;
using Zenmevo.NoPos.Models;
using System.Reflection;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Models.Turnos;
#endregion

namespace Zenmevo.NoPos.Application.Services
{
    /// <summary>
    /// The only mutable state is webfeelRepository, which each operation that opens a context
    /// reassigns. Request and response rows go through the dbConnectionFactory context, while
    /// coverages, providers, companies and entity relations are read through the
    /// webfeelConnectionFactory context.
    /// </summary>
    public class AuthorizationServices
    {
        /// <summary>
        /// Supplies HLServerEntityID, the entity that every coverage connectivity relation is
        /// looked up from. It also builds the XML documents for eligibility, authorization and
        /// cancellation, and sends them using the service ID taken from the coverage relation.
        /// </summary>
        private readonly HLServerAuthorizationBridge hlserverAuthorizationBridge;
        /// <summary>
        /// Not readonly because CancelAuthorization, CheckConnectivity, Do, both Parse methods and
        /// ValidarPrestacionEnSGH replace it with a repository bound to the context they just
        /// opened. It is null until the first of them runs.
        /// </summary>
        private WebfeelRepository webfeelRepository;
        /// <summary>
        /// Factory for the store of requests, responses and cancellations; RequestsIO, ResponsesIO
        /// and the cancellation IO classes all take this context's Connection and Transaction.
        /// </summary>
        private readonly IDbConnectionFactory dbConnectionFactory;
        /// <summary>
        /// Factory for the configuration data (coverages, plans, providers, companies, sites,
        /// entity relations) that webfeelRepository reads.
        /// </summary>
        private readonly IDbConnectionFactory webfeelConnectionFactory;
        /// <summary>
        /// Result of BuscaCobertura. It pairs the coverage with the ExternalID and
        /// ExternalServiceID read from the XML of its single connectivity relation; ServiceID is
        /// what the bridge's send methods receive.
        /// </summary>
        private class CoberturaConExtID
        {
            public Cobertura Cobertura { get; set; }
            public string ExternalID { get; set; }
            public string ServiceID { get; set; }
        }
        /// <summary>
        /// Does not set webfeelRepository; each operation creates its own from a context it opens.
        /// </summary>
        public AuthorizationServices(HLServerAuthorizationBridge hlserverAuthorizationBridge,
                                    IDbConnectionFactory dbConnectionFactory,
                                    IDbConnectionFactory webfeelConnectionFactory)
        {
            // Recibimos estas dependencias.
            this.hlserverAuthorizationBridge = hlserverAuthorizationBridge;
            this.dbConnectionFactory = dbConnectionFactory;
            this.webfeelConnectionFactory = webfeelConnectionFactory;
        }

        /// <summary>
        /// Do selects the eligibility branch because the runtime type of request is
        /// ElegibilityRequest. The as-cast yields null instead of throwing if the returned object
        /// is not an ElegibilityResponse.
        /// </summary>
        public async Task<ElegibilityResponse> CheckElegibility(ElegibilityRequest request)
        {
            return await Do(request).ConfigureAwait(false) as ElegibilityResponse;
        }

        /// <summary>
        /// Do throws BusinessException when no practice in the request has an empty
        /// AuthorizationStatus, because there is then nothing to send.
        /// </summary>
        public async Task<AuthorizationResponse> Authorize(AuthorizationRequest request)
        {
            return await Do(request).ConfigureAwait(false) as AuthorizationResponse;
        }

        /// <summary>
        /// Anula la autorización
        /// </summary>
        /// <param name="cancellationRequest">Solicitud de anulación.</param>
        /// <exception cref="ArgumentNullException"><paramref name="cancellationRequest"/> es <c>null</c>.</exception>
        /// <returns>Respuesta de la anulación.</returns>
        public async Task<CancellationResponse> CancelAuthorization(CancellationRequest cancellationRequest)
        {
            // The null check runs before any context is opened, so a null argument costs no
            // database work.
            if (cancellationRequest == null)
                throw new ArgumentNullException("cancellationRequest");

            // Abrimos el contexto a la base.
            using (var ctx = new ValdeRix.Services.DBContext(dbConnectionFactory))
            {
                // Abrimos el contexto a Webfeel
                using (var webfeelCtx = new ValdeRix.Services.DBContext(webfeelConnectionFactory))
                {
                    // Replaces the shared repository so later reads in this call use the context
                    // opened just above.
                    webfeelRepository = new WebfeelRepository(webfeelCtx);

                    // Instanciamos los IO de autorización
                    RequestsIO ep = new RequestsIO(ctx.Connection, ctx.Transaction);
                    // All three IO objects share one connection and transaction, so the lookups
                    // and the inserts below go through the same context.
                    ResponsesIO responsesIO = new ResponsesIO(ctx.Connection, ctx.Transaction);
                    // Used twice: first to find earlier cancellations of this authorization, then
                    // to store the new one.
                    CancellationRequestsIO cancellationRequestsIO = new CancellationRequestsIO(ctx.Connection, ctx.Transaction);

                    // Later steps read AuthorizationID from the converted request and fill in its
                    // AuthorizationRequest, AuthorizationResponse and UID.
                    var webfeelCancellationRequest = cancellationRequest.ToWebfeelRequest();

                    // Busco la autorizacion
                    var authorization = await ep.Get(webfeelCancellationRequest.AuthorizationID).ConfigureAwait(false);

                    // A missing request ID and an unknown one both end here with
                    // AutorizacionNoEncontrada.
                    if (authorization == null)
                        throw new BusinessException(Textos.AutorizacionNoEncontrada);

                    // Eligibility requests share the same store, so the type check keeps them from
                    // being cancelled.
                    if (authorization.RequestType != Webfeel.Models.Claims.RequestType.AUTHORIZATION)
                        throw new BusinessException(Textos.SoloSePuedenAnularAutorizaciones);

                    // The stored request is attached so that ObtenerXDocumentCancelar can build
                    // the message from its data.
                    webfeelCancellationRequest.AuthorizationRequest = authorization;

                    // Veo si la autorizacion ya fue cancelada.
                    var cancellations = await cancellationRequestsIO.GetCancellationsByAuthorizationRequest(webfeelCancellationRequest.AuthorizationID).ConfigureAwait(false);

                    // Any earlier cancellation row for the same authorization ID blocks a second
                    // one, even if that earlier attempt failed externally, because failed attempts
                    // are stored as well.
                    if (cancellations.Any())
                    {
                        throw new BusinessException(Textos.CancelacionRepetida);
                    }

                    // Buscamos la respuesta a la autorización
                    var authResponse = await responsesIO.GetByRequest(webfeelCancellationRequest.AuthorizationID).ConfigureAwait(false);

                    // The stored response is attached for the XML builder. A UID is then generated
                    // only when the caller supplied none, so a caller-chosen UID is kept.
                    webfeelCancellationRequest.AuthorizationResponse = authResponse;

                    // Generamos un UID para la cancelación
                    if (webfeelCancellationRequest.UID == null)
                        webfeelCancellationRequest.UID = Guid.NewGuid().ToString().ToUpperInvariant();

                    // Si esta no esta autorizada, entonces no se puede cancelar
                    if (authResponse.IsAuthorized != true)
                    {
                        // The != true test also rejects a null IsAuthorized, so a stored response
                        // with no recorded decision cannot be cancelled. A missing response row is
                        // not guarded before this dereference.
                        throw new BusinessException(Textos.SoloSePuedenAnularAutorizacionesAprobadas);
                    }
                    // Buscamos la cobertura
                    CoberturaConExtID buscaCobertura = BuscaCobertura(webfeelRepository, authorization.HealthCoverageID, hlserverAuthorizationBridge.HLServerEntityID);

                    // Guardo la cancelación en la base
                    await cancellationRequestsIO.Insert(webfeelCancellationRequest).ConfigureAwait(false);

                    //Genero una respons a la request
                    var response = new Zenmevo.Webfeel.Models.Claims.CancellationResponse()
                    {
                        UID = Guid.NewGuid().ToString(),
                        CancellationRequestID = webfeelCancellationRequest.ID,
                    };

                    // Cancelamos la autorización en el HLServer
                    try
                    {
                        // By this point the coverage has already been resolved, so a misconfigured
                        // coverage throws before anything is stored. From the insert above onward,
                        // the cancellation row exists and a response row is written whether or not
                        // the external call succeeds.
                        XDocument xdoc = hlserverAuthorizationBridge.ObtenerXDocumentCancelar(webfeelCancellationRequest);
                        // ServiceID comes from the ExternalServiceID element of the coverage
                        // relation; the message built on the previous line is passed alongside the
                        // request.
                        var authResponse2 = await hlserverAuthorizationBridge.CancelAuthorization(buscaCobertura.ServiceID,
                                                                                                               webfeelCancellationRequest, xdoc).ConfigureAwait(false);

                        // Only reached if the bridge returned without throwing; the external state
                        // code, message and financier control ID are copied as they are.
                        response.Success = true;
                        response.ResponseDateTime = DateTime.Now;
                        response.ResponseCode = authResponse2.CodEstadoAutorizacion;
                        response.ResponseMessage = authResponse2.Mensaje;
                        response.CancellationControlCode = authResponse2.IdControlFinanciador;
                    }
                    catch (ExternalException ee)
                    {
                        // Only ExternalException is turned into a failed response. Any other
                        // exception leaves the method and disposes both contexts without writing a
                        // response row.
                        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ee.Message, ee);
                        response.Success = false;
                        // On failure ResponseCode, ResponseMessage and CancellationControlCode
                        // stay unset and only Success and the timestamp are recorded.
                        response.ResponseDateTime = DateTime.Now;
                    }

                    // The object returned by Insert is the one converted for the caller, so the
                    // caller sees the stored version of either outcome.
                    response = await new CancellationResponsesIO(ctx.Connection, ctx.Transaction).Insert(response).ConfigureAwait(false);

                    // Retornamos la cancelacion
                    return response.ToNoPosRequest();
                }
            }
        }

        /// <summary> Para saber si hay conectividad para autorizar según cobertura y prestador
        /// sin necesidad de validaciones a nivel de prestación.
        /// Chequea la 'EntityRelation' que conecta la cobertura con el HLServer.
        /// Chequea la 'EntityRelation' que conecta el prestador con el HLServer y con la cobertura.
        /// </summary>
        /// <param name="coberturaID">ID de la cobertura</param>
        /// <param name="prestadorID">ID del prestador</param>
        /// /// <returns>Boleano si hay conectividad</returns>
        public bool CheckConnectivity(int coberturaID, int prestadorID, int? empresaID = null, int? sedeID = null)
        {
            // Stays false unless every relation check below passes.
            bool respuesta = false;
            Empresa Empresa = null;
            using (var webfeelCtx = new ValdeRix.Services.DBContext(webfeelConnectionFactory))
            {
                webfeelRepository = new WebfeelRepository(webfeelCtx);
                // At least one of empresaID or sedeID is required; when both are given, empresaID
                // wins and sedeID is ignored.
                if (!empresaID.HasValue && !sedeID.HasValue)
                    throw new BusinessException("Se requiere la empresa o la sede de la cita");

                // With only a site, the first company linked to it is used, and a site with no
                // company throws. For example, sedeID 5 linked to companies A and B resolves to
                // whichever GetBySede returns first.
                if (!empresaID.HasValue)
                    Empresa = webfeelRepository.EmpresaSedes.GetBySede(sedeID.GetValueOrDefault()).FirstOrDefault() ?? throw new BusinessException("La sede de la cita no esta asociada a ninguna empresa");
                else
                    Empresa = webfeelRepository.Empresas.Get(empresaID.GetValueOrDefault());

                // Both entities are loaded by ID; their EntityID values drive the relation queries
                // that follow.
                Cobertura Cobertura = webfeelRepository.Coberturas.Get(coberturaID);
                Prestador Prestador = webfeelRepository.Prestadores.Get(prestadorID);

                // Only the first coverage relation is checked for the company. Any further
                // relations for the same coverage are ignored.
                IEnumerable<EntityRelation> coberturaConnectivity = GetCoberturaConnectivity(Cobertura);
                if (coberturaConnectivity.Any())
                { 
                    // Two layers must agree: the coverage relation must include the company, then
                    // the provider relation must include both the company and the coverage.
                    if (PrestadorServices.IsEmpresaIncluded(coberturaConnectivity.First(), Empresa.EntityID))
                    {
                        // Unlike GetCoberturaConnectivity, this helper gets the server entity ID
                        // and the repository as arguments, though the repository passed is the
                        // same field.
                        var prestadorConnectivity = GetPrestadorConnectivity(Prestador, hlserverAuthorizationBridge.HLServerEntityID, webfeelRepository);
                        // Again only the first provider relation is inspected. An empty list
                        // short-circuits to false before First is called.
                        respuesta = prestadorConnectivity.Any() && PrestadorServices.IsEmpresaIncluded(prestadorConnectivity.First(), Empresa.EntityID) && PrestadorServices.IsCoberturaIncluded(prestadorConnectivity.First(), Cobertura.EntityID);
                    }
                }
            }
            // Returned after the context is disposed; no state other than webfeelRepository
            // survives the call.
            return respuesta;
        }

        /// <summary>
        /// Reads the shared field, so the caller must have assigned it. The query matches the one
        /// in BuscaCobertura: a SistemaExterno relation from the server entity to the coverage of
        /// type TieneConectividadDesdeEmpresa, with the current time as both DateFrom and DateTo,
        /// the window used by every relation lookup in this class.
        /// </summary>
        private IEnumerable<EntityRelation> GetCoberturaConnectivity(Cobertura Cobertura)
        {
            return webfeelRepository.EntityRelations.Get(EntityID: hlserverAuthorizationBridge.HLServerEntityID,
                RolID: (int)Roles.SistemaExterno,
                EntityRelatedID: Cobertura.EntityID,
                RelationType: RelationTypes.TieneConectividadDesdeEmpresa,
                DateFrom: DateTime.Now,
                DateTo: DateTime.Now);
        }
        /// <summary>
        /// Same query shape as GetCoberturaConnectivity but for the provider entity, with relation
        /// type EmpresaTieneConectividadDesdePrestador.
        /// </summary>
        private IEnumerable<EntityRelation> GetPrestadorConnectivity(Prestador Prestador, string HLServerEID, WebfeelRepository webfeelRepository)
        {
            return webfeelRepository.EntityRelations.Get(EntityID: HLServerEID,
                RolID: (int)Roles.SistemaExterno,
                EntityRelatedID: Prestador.EntityID,
                RelationType: RelationTypes.EmpresaTieneConectividadDesdePrestador,
                DateFrom: DateTime.Now,
                DateTo: DateTime.Now);
        }

		/// <summary>
		/// Builds a response without calling the external server. It starts as authorized with
		/// overall code "B" and the first practice's AuthorizationCode as control code, and turns
		/// IsAuthorized false when any practice fails. The overall ResponseCode stays "B" even
		/// then. For example, practices [FORZADA, Code 0] give IsAuthorized false with practice
		/// codes "F" and "M". ResponseDateTime is left at its default value.
		/// </summary>
		public AuthorizationResponse ManualAuthorize(AuthorizationRequest request)
		{
            AuthorizationResponse authManualResponse = new AuthorizationResponse
            {
                ElegibilityStatus = true,
                IsAuthorized = true,
                AuthorizationControlCode = request.Prestaciones.FirstOrDefault().AuthorizationCode,
                ResponseDateTime = default(DateTime),
                Success = true,
                ResponseCode = "B",
                CondIVA = request.HealthCoverageIVAID.HasValue ? request.HealthCoverageIVAID.ToString() : null,
                AuthorizationPracticesResponse = new List<Webfeel.Models.Claims.AuthorizationPracticesResponse>()

            };
            // Yields exactly one response entry per request practice, in request order.
            foreach(var practice in request.Prestaciones)
            {
                var resp = new Webfeel.Models.Claims.AuthorizationPracticesResponse();
                // Requires Cantidad to have a value for every practice, including those later
                // zeroed.
                resp.AuthorizedQuantity = practice.Cantidad.Value;
                resp.Prestacion = practice.Prestacion;
                resp.AuthorizationCode = practice.AuthorizationCode;
                resp.NroBono = practice.NroBono;
                resp.Copago = practice.Copago;

                //Validar que la prestacion se encuentre relaciona con la empresa
                if (practice.Prestacion.Code == 0)
                {
                    authManualResponse.IsAuthorized = false;
                    resp.AuthorizedQuantity = 0;
                    resp.ResponseCode = "M";
                    resp.ResponseMessage = "La prestación no esta correctamente configurada.";
                }
                else if (practice.AuthorizationStatus?.ToUpperInvariant() == "FORZADA")
                {
                    // A forced practice keeps its requested quantity and does not change the
                    // overall IsAuthorized.
                    resp.ResponseCode = "F";
                    resp.ResponseMessage = "Prestacion Forzada";

                }
                else if (practice.AuthorizationStatus?.ToUpperInvariant() == "CANCELADA")
                {
                    // A cancelled practice zeroes its quantity and makes the whole manual response
                    // unauthorized.
                    authManualResponse.IsAuthorized = false;
                    resp.AuthorizedQuantity = 0;
                    resp.ResponseCode = "C";
                    resp.ResponseMessage = "Prestacion Cancelada";
                }
                else if (practice.AuthorizationStatus?.ToUpperInvariant() == "MANUAL")
                {
                    // ValidarPrestacionEnSGH returns true without any lookup when the site does
                    // not require it, so a MANUAL practice then passes automatically.
                    if (ValidarPrestacionEnSGH(request.ProviderID, request.SiteID, practice))
                    {
                        resp.ResponseCode = "B";
                        resp.ResponseMessage = "Prestación Autorizada Manualmente";
                    }
                    else
                    {
                        authManualResponse.IsAuthorized = false;
                        resp.AuthorizedQuantity = 0;
                        resp.ResponseCode = "M";
                        resp.ResponseMessage = "La prestación no esta correctamente configurada con la empresa.";
                    }
                    
                }
                // Added in every branch, including practices whose status matched none of the
                // cases.
                authManualResponse.AuthorizationPracticesResponse.Add(resp);
            }
            return authManualResponse;
        }
        /// <summary>
        /// Shared path for eligibility and authorization. It resolves configuration, converts and
        /// stores the request, builds the XML, sends it, and, for authorizations only, stores the
        /// response and its per-practice results. BusinessException and other errors raised before
        /// the send leave without storing a response.
        /// </summary>
        private async Task<BaseResponse> Do(BaseRequest request)
        {
            // Chequeamos los parametros
            if (request == null)
                throw new ArgumentNullException("request");

            // Assigned by one of the two conversion branches below; only ElegibilityRequest and
            // AuthorizationRequest are handled.
            Webfeel.Models.Claims.BaseRequest webfeelRequest = null;

            // Abrimos el contexto a la base.
            using (var ctx = new ValdeRix.Services.DBContext(dbConnectionFactory))
            {
                // Abrimos el contexto a Webfeel
                using (var webfeelCtx = new ValdeRix.Services.DBContext(webfeelConnectionFactory))
                {
                    // Set before BuscaCobertura and CompletaMapeosAutorizacion, which read it.
                    webfeelRepository = new WebfeelRepository(webfeelCtx);
                    #region "Busco el cover"
                    //BuscamosConexodBLL.IO los datos de la cobertura
                    CoberturaConExtID buscaCobertura = BuscaCobertura(webfeelRepository, request.HealthCoverageID, hlserverAuthorizationBridge.HLServerEntityID);
                    // BuscaCobertura throws CoberturaMalConfigurada unless exactly one
                    // connectivity relation exists; the external ID and service ID come from that
                    // relation.
                    Cobertura cobertura = buscaCobertura.Cobertura;
                    string coberturaExtID = buscaCobertura.ExternalID;
                    string coberturaExtServiceID = buscaCobertura.ServiceID;
                    Plan healthPlan = null;
                    // A plan ID of 0 or below leaves healthPlan null, which is copied as it is
                    // into the converted request.
                    if (request.HealthPlanID > 0)
                    {
                        healthPlan = webfeelRepository.Planes.Get(request.HealthPlanID);
                    }
                    #endregion

                    #region "Busco el prestador"
                    // First asks for the provider assigned to the appointment (coverage, plan,
                    // effector, provider). If that yields null, the provider is loaded directly by
                    // ProviderID.
                    Prestador Prestador = null;
                    //CONTROLAMOS EL PRESTADOR
                    try
                    {
                        var prest = new PrestadorServices(webfeelCtx);
                        if (request is ElegibilityRequest)
                            Prestador = prest.GetPrestadorCita(request.HealthCoverageID, request.HealthPlanID, ((ElegibilityRequest)request).EffectorID, request.ProviderID, null, false);
                        else if (request is AuthorizationRequest)
                            Prestador = prest.GetPrestadorCita(request.HealthCoverageID, request.HealthPlanID, ((AuthorizationRequest)request).EffectorID, request.ProviderID, null, false);
                        // The fallback also runs for request types other than the two checked
                        // above, since Prestador is still null then.
                        if (Prestador == null)
                            Prestador = webfeelRepository.Prestadores.Get(request.ProviderID);
                    }
                    catch (System.Exception)
                    {
                        // Any exception from either lookup, including a database error, becomes
                        // PrestadorNoEncontrado and the original error is discarded.
                        throw new BusinessException(ErroresInternos.PrestadorNoEncontrado);
                    }
                    #endregion 

                    #region "Busco las relaciones entre el prestador y la cobertura"
                    //BuscamosConexodBLL.IO los codigos de las relaciones del prestador y la cobertura, entidades y el tipo de relacion deseados
                    var productPrestListExtIDs = webfeelRepository.EntityRelations.GetExternalIDs(
                        EntityID: cobertura.EntityID,
                        RolIDs: new List<int> { (int)Roles.Cobertura },
                        EntityRelatedID: Prestador.EntityID,
                        RolRelatedIDs: new List<int> { (int)Roles.Prestador },
                        RelationType: RelationTypes.CoberturaPrestador,
                        DateFrom: DateTime.Now,
                        DateTo: DateTime.Now,
                        campo: "ExternalID",
                        campoTipo: "ExternalIDType");

                    // Needs at least one CoberturaPrestador relation. The conversion branches
                    // below call Single on it, so more than one matching code throws there instead
                    // of here.
                    if (!productPrestListExtIDs.Any())
                        throw new BusinessException(ErroresInternos.PrestadorNoRelacionadoConCobertura + " Prestador: " + Prestador.Description + " - Cobertura: " + cobertura.Description);
                    #endregion


                    #region "Alta de la autorización"
                    // The eligibility request carries external codes for the coverage and the
                    // provider but no effector, specialty or practice mapping.
                    if (request is ElegibilityRequest)
                    {
                        // Convertimos request
                        //se crea la solicitud
                        webfeelRequest = ((ElegibilityRequest)request).ToWebfeelRequest();

                        var elegRequest = ((Webfeel.Models.Claims.ElegibilityRequest)webfeelRequest);
                        elegRequest.HealthCoverageExternalCode = coberturaExtID;
                        elegRequest.HealthCoverage = cobertura;
                        elegRequest.HealthPlan = healthPlan;
                        // ExternalID and ExternalIdType both come from the single
                        // coverage-provider relation code.
                        elegRequest.ProviderExternalCode = productPrestListExtIDs.Single().ExternalID;
                        elegRequest.ProviderExternalCodeType = productPrestListExtIDs.Single().ExternalIdType;

                    }
                    else if (request is AuthorizationRequest)
                    {
                        // Convertimos request
                        webfeelRequest = ((AuthorizationRequest)request).ToWebfeelRequest();

                        // The authorization request also carries the Prestador entity itself,
                        // unlike the eligibility request.
                        var authRequest = (Webfeel.Models.Claims.AuthorizationRequest)webfeelRequest;
                        authRequest.HealthCoverage = cobertura;
                        authRequest.HealthCoverageExternalCode = coberturaExtID;
                        authRequest.HealthPlan = healthPlan;
                        //los datos del prestador
                        authRequest.Provider = Prestador;
                        authRequest.ProviderExternalCode = productPrestListExtIDs.Single().ExternalID;
                        // CompletaMapeosAutorizacion follows and adds the effector, specialty,
                        // patient and site, and writes an ExternalID onto each practice sent.
                        // Those ExternalID values are copied into the practice rows below.
                        authRequest.ProviderExternalCodeType = productPrestListExtIDs.Single().ExternalIdType;
                        //se completan los datos de la solicitud con lo que se va a usar en el mensaje HLSRV
                        await CompletaMapeosAutorizacion(request, cobertura, authRequest).ConfigureAwait(false);
                    }

                    // A RequestUID supplied by the caller is kept; otherwise an upper-case GUID
                    // string is generated.
                    if (webfeelRequest.RequestUID == null)
                        webfeelRequest.RequestUID = Guid.NewGuid().ToString().ToUpperInvariant();

                    // Instanciamos el IO de solicitudes
                    RequestsIO authIO = new RequestsIO(ctx.Connection, ctx.Transaction);

                    // Replaced in both branches before use; the empty document is only a starting
                    // value.
                    var xdoc = new XDocument();

                    //se crea el mensaje a enviar (autorización o elegibilidad)
                    List<CitaPrestacion> prestacionesElegibles = new List<CitaPrestacion>();

                    // The request is inserted before its XML is built and then updated with it, so
                    // the stored row receives its XML in a second write on the same context.
                    if (request is ElegibilityRequest)
                    {
                        // Insertamos la solicitud
                        await authIO.Insert(webfeelRequest).ConfigureAwait(false);
                        xdoc = hlserverAuthorizationBridge.ObtenerXDocumentElegibilidad((Webfeel.Models.Claims.ElegibilityRequest)webfeelRequest);

                        webfeelRequest.XMLRequest = xdoc;

                        // Actualizamos la request con su xdoc
                        authIO.Update(webfeelRequest);
                    }
                    // Only practices whose AuthorizationStatus is null or whitespace count as
                    // eligible. When none do, NoHayPrestacionesAutorizables is thrown before the
                    // request is inserted, so nothing is stored.
                    if (request is AuthorizationRequest)
                    {
                        //chequear si la prestacion ya fue procesada anteriormente
                        prestacionesElegibles = request.Prestaciones.FindAll(p => { return String.IsNullOrWhiteSpace(p.AuthorizationStatus); });

                        //Si quedan prestaciones para enviar al HLServer para autorizar
                        if (prestacionesElegibles.Count > 0)
                        {

                            // Insertamos la solicitud
                            await authIO.Insert(webfeelRequest).ConfigureAwait(false);

                            // Rebuilt from the request practices; this list is what the XML
                            // builder and the SetID matching below use.
                            webfeelRequest.AuthorizationPracticesRequest = new List<Webfeel.Models.Claims.AuthorizationPracticesRequest>();

                            //creacion de lista de prestaciones de webfeel request
                            foreach (var item in request.Prestaciones){
                                // Includes practices with an empty status and those with any
                                // status other than FORZADA, CANCELADA or MANUAL. For statuses
                                // [null, "FORZADA", "OK"], one practice counts as eligible above
                                // but two entries are added here: the null one and the "OK" one.
                                Webfeel.Models.Claims.AuthorizationPracticesRequest auxPrestacionWb = new Webfeel.Models.Claims.AuthorizationPracticesRequest();
                                if (string.IsNullOrEmpty(item.AuthorizationStatus))
                                {
                                    auxPrestacionWb.RequestID = webfeelRequest.RequestID;
                                    auxPrestacionWb.MedicalPracticeID = item.Prestacion.EntityID;
                                    auxPrestacionWb.MedicalPracticeDescription = item.Prestacion.Description;
                                    auxPrestacionWb.ExternalID = item.ExternalID;
                                    // An unset Cantidad defaults to 1 in this branch, whereas the
                                    // branch below requires it to have a value.
                                    auxPrestacionWb.Quantity = item.Cantidad ?? 1;

                                    webfeelRequest.AuthorizationPracticesRequest.Add(auxPrestacionWb);
                                }
                                else if (item.AuthorizationStatus.ToUpperInvariant() != "FORZADA" && item.AuthorizationStatus.ToUpperInvariant() != "CANCELADA" && item.AuthorizationStatus.ToUpperInvariant() != "MANUAL")
                                {
                                    auxPrestacionWb.RequestID = webfeelRequest.RequestID;
                                    auxPrestacionWb.MedicalPracticeID = item.Prestacion.EntityID;
                                    auxPrestacionWb.MedicalPracticeDescription = item.Prestacion.Description;
                                    auxPrestacionWb.ExternalID = item.ExternalID;
                                    auxPrestacionWb.Quantity = item.Cantidad.Value;

                                    webfeelRequest.AuthorizationPracticesRequest.Add(auxPrestacionWb);
                                }
                            }
                            //se agregan las prestaciones a guardar en bbdd y se las ordena de acuerdo a lo que devuelve el HLServer
                            int order = 1;
                            // SetID numbers entries 1, 2, 3 in list order before each is stored.
                            // The reply's SET_ID is later matched against these numbers; for three
                            // entries, a reply element with SET_ID 2 maps to the second.
                            foreach (var item in webfeelRequest.AuthorizationPracticesRequest)
                            {
                                item.SetID = order;
                                await authIO.InsertMedicalPracticesRequest(item).ConfigureAwait(false);
                                order++;
                            }

                            // Built after the practice rows are stored, from the same list with
                            // its SetIDs.
                            xdoc = hlserverAuthorizationBridge.ObtenerXDocumentAutorizar((Webfeel.Models.Claims.AuthorizationRequest)webfeelRequest);

                            webfeelRequest.XMLRequest = xdoc;

                            // Actualizamos la request con su xdoc
                            authIO.Update(webfeelRequest);
                        }
                        else //si ya estan procesadas no hacer nada y cancelar el proceso de autorización
                        {
                            // Reached when every practice already carries a status, so nothing
                            // would be sent.
                            throw new BusinessException(ErroresInternos.NoHayPrestacionesAutorizables);
                        }

                    }

                    // Instanciamos la respuesta
                    var response = new Webfeel.Models.Claims.AuthorizationResponse()
                    {
                        UID = Guid.NewGuid().ToString(),
                        RequestID = webfeelRequest.RequestID
                    };


                    ////////////////////////////////////////////////////////////////
                    /// Enviamos el mensaje de autorización o elegibilidad
                    try
                    {
                        // Stays null only if the request type matched neither branch, in which
                        // case the dereferences below fail.
                        Webfeel.Models.Claims.HLServerCoberturasResponse authResponse = null;
                        // Eligibility replies fill no IsAuthorized or AuthorizedQuantity; only the
                        // authorization branch sets them.
                        if (webfeelRequest is Webfeel.Models.Claims.ElegibilityRequest)
                        {
                            authResponse = await hlserverAuthorizationBridge.CheckElegibility(coberturaExtServiceID, (Webfeel.Models.Claims.ElegibilityRequest)webfeelRequest, xdoc).ConfigureAwait(false);
                        }
                        else if (webfeelRequest is Webfeel.Models.Claims.AuthorizationRequest)
                        {
                            authResponse = await hlserverAuthorizationBridge.Authorize(coberturaExtServiceID, (Webfeel.Models.Claims.AuthorizationRequest)webfeelRequest, xdoc).ConfigureAwait(false);
                            response.IsAuthorized = authResponse.IsAuth;
                            response.AuthorizedQuantity = authResponse.CantidadAutorizada;
                        }


                        // These assignments only run when the bridge returned without throwing.
                        response.Success = true;
                        response.ResponseDateTime = DateTime.Now;
                        // The raw VAT condition from the reply is mapped through the coverage's
                        // EntRoleID; when no mapping exists the raw value is kept.
                        response.CondIVA = await MapCondIVACobertura(cobertura.EntRoleID, authResponse.CondIva, ctx);
                        response.ElegibilityStatus = authResponse.EstadoElegibilidad;
                        response.ResponseCode = authResponse.CodEstadoAutorizacion;
                        response.ResponseMessage = authResponse.Mensaje;
                        response.AuthorizationControlCode = authResponse.IdControlFinanciador;
                        // Kept so that ParsePracticesResponse can read the per-practice elements
                        // from it after the response is stored.
                        response.XMLResponse = authResponse.XMLResponse;
                    }
                    catch (ExternalException ee)
                    {
                        // An ExternalException leaves the response without XMLResponse.
                        // ParsePracticesResponse then finds no reply elements and returns only the
                        // practices marked locally. Any other exception propagates and nothing is
                        // stored.
                        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ee.Message, ee);
                        response.Success = false;
                        response.ResponseDateTime = DateTime.Now;
                    }
                    #endregion 

                    // Only authorization responses are stored; eligibility responses are converted
                    // and returned without an insert.
                    if (request is AuthorizationRequest)
                    { 
                        ResponsesIO respIO = new ResponsesIO(ctx.Connection, ctx.Transaction);
                        //Lógica para guardar los datos de la respuesta de las prestaciones luego de procesar con el HL Server
                        //No tiene sentido guardar la respuesta general si no las prestaciones ya se habian procesado en una autorización anterior.
                        if (prestacionesElegibles.Count > 0)
                        {
                            // The object returned by Insert is the one parsed, and its ID becomes
                            // the ResponseID of every practice result.
                            response = await respIO.Insert(response).ConfigureAwait(false);
                            response.AuthorizationPracticesResponse = this.ParsePracticesResponse(response, request);

                            foreach (var apresp in response.AuthorizationPracticesResponse)
                            {
                                // Entries with SetID 0 are skipped: practices marked FORZADA,
                                // CANCELADA or MANUAL get SetID 0 in ParsePracticesResponse, as do
                                // reply elements with no parseable SET_ID.
                                if (apresp.SetID != 0)
                                {
                                    // Links each stored practice result to the practice request
                                    // row with the same SetID; with no match, RequestID is stored
                                    // as 0.
                                    var reqPractice = webfeelRequest.AuthorizationPracticesRequest.Find(r => r.SetID.Equals(apresp.SetID));
                                    apresp.RequestID = (reqPractice != null) ? reqPractice.ID : 0;
                                    await respIO.InsertMedicalPracticesReesponse(apresp).ConfigureAwait(false);
                                }
                            }
                        }
                    }

                    // The branch follows the incoming request type, not the type of the response
                    // object, which is an authorization response in both cases.
                    if (request is ElegibilityRequest)
                    {
                        // Retornamos la response.
                        return response.ToNoPosElegibilityResponse();
                    }
                    else  // es AuthorizationRequest
                    {
                        // Retornamos la response.
                        return response.ToNoPosAuthorizationResponse();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a coverage-specific VAT condition for the external code; a null lookup result
        /// falls back to condIva, so an unmapped value passes through unchanged.
        /// </summary>
        private async Task<string> MapCondIVACobertura(int coberturaID, string condIva, ValdeRix.Services.DBContext ctx)
        {
            return (await new MapeoCoberturaCondicionIVAIO(ctx.Connection, ctx.Transaction).Get(coberturaID, condIva)) ?? condIva;
        }

        /// <summary>
        /// Recupera un pedido de autorización.
        /// </summary>
        public async Task<Webfeel.Models.Claims.AuthorizationRequest> GetAuthRequest(int id)
        {
            // Reads only the request store; the context is disposed after the awaited Get
            // completes.
            using (var ctx = new ValdeRix.Services.DBContext(dbConnectionFactory))
            {
                // Instanciamos el IO de solicitudes
                RequestsIO authIO = new RequestsIO(ctx.Connection, ctx.Transaction);
                
                return await authIO.Get(id).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Recupera una respuesta de autorización.
        /// </summary>
        public async Task<Webfeel.Models.Claims.AuthorizationResponse> GetAuthResponse(int id)
        {
            // Same pattern as GetAuthRequest, against the responses store.
            using (var ctx = new ValdeRix.Services.DBContext(dbConnectionFactory))
            {
                // Instanciamos el IO de respuestas
                ResponsesIO respIO = new ResponsesIO(ctx.Connection, ctx.Transaction);
                return await respIO.Get(id).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Static and given the repository explicitly, unlike GetCoberturaConnectivity, which
        /// issues the same query through the field. The coverage lookup sits outside the try, so
        /// its own errors propagate unchanged.
        /// </summary>
        private static CoberturaConExtID BuscaCobertura(WebfeelRepository webfeelRepository, int coberturaID, string HLServerEntityID)
        {
            var cobertura = webfeelRepository.Coberturas.Get(coberturaID);

            var coberturaExtIDs = webfeelRepository.EntityRelations.Get(EntityID: HLServerEntityID, 
                RolID: (int)Roles.SistemaExterno,
                EntityRelatedID: cobertura.EntityID,
                RelationType: RelationTypes.TieneConectividadDesdeEmpresa,
                DateFrom: DateTime.Now,
                DateTo: DateTime.Now
            ).ToList();

            // Both values come from the relation's XML, not from columns of the relation.
            string extID, extServiceID;
            try
            {
                // Zero or several active relations, or a missing ExternalID or ExternalServiceID
                // element, all end as CoberturaMalConfigurada. For example, two active relations
                // make Single throw here.
                var relation = coberturaExtIDs.Single();
                extID = relation.ParsedXML.XPathSelectElement("/EntityRelation/ExternalID").Value;
                extServiceID = relation.ParsedXML.XPathSelectElement("/EntityRelation/ExternalServiceID").Value;
            }
            catch (Exception)
            {
                throw new BusinessException(Textos.CoberturaMalConfigurada);
            }
            return new CoberturaConExtID() { Cobertura =  cobertura, ExternalID = extID, ServiceID = extServiceID };
        }

        /// <summary>
        /// Carga segun relacion HL server cobertura los PlanAssetRoleID y mapea con la entity del plan para setear en el authrequest
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cobertura"></param>
        /// <param name="authRequest"></param>
        private async Task CompletaMapeosAutorizacion(BaseRequest request, Cobertura cobertura, Webfeel.Models.Claims.AuthorizationRequest authRequest)
        {
            // Fills the authorization request with the effector, specialty, patient and site, and
            // with the external codes the message needs. It casts request to AuthorizationRequest
            // throughout, so it only fits that type, and it reads the shared webfeelRepository.
            // Each lookup turns any exception into a BusinessException naming the missing ID. The
            // effector and the specialty must each have exactly one relation code to the coverage,
            // and each practice not marked FORZADA, CANCELADA or MANUAL must have exactly one. Its
            // ExternalID is written back onto the request practice, which Do copies into the
            // stored practice rows.
            Paciente pat;
            Profesional effector;
            Especialidad medSp;
            Sede sede;
            List<EntityRelationExternalID> medSpExtCodes;
            List<EntityRelationExternalID> effExtCodes;
            //Busco el codigo externo del efector
                try
                {
                    // Any error loading the effector becomes EfectorNoEncontrado followed by the
                    // requested EffectorID.
                    effector = webfeelRepository.Profesionales.Get(((AuthorizationRequest)request).EffectorID);
                }
                catch (Exception)
                {
                    throw new BusinessException(ErroresInternos.EfectorNoEncontrado + string.Format(" {0}", ((AuthorizationRequest)request).EffectorID));
                }
                //busco la especialidad
                try
                {
                    // Same conversion for the specialty, reporting MedicalSpecialityID.
                    medSp = webfeelRepository.Especialidades.Get(((AuthorizationRequest)request).MedicalSpecialityID);
                }
                catch (Exception)
                {
                    throw new BusinessException(ErroresInternos.EspecialidadNoEncontrada + string.Format(" {0}", ((AuthorizationRequest)request).MedicalSpecialityID));
                }
                try
                {
                    // Same conversion for the patient, reporting PatientID.
                    pat = webfeelRepository.Patients.Get(((AuthorizationRequest)request).PatientID);
                }
                catch (Exception)
                {
                    throw new BusinessException(ErroresInternos.PacienteNoEncontrado + string.Format(" {0}", ((AuthorizationRequest)request).PatientID));
                }
                //busco la sede
                try
                {
                    // Same conversion for the site, reporting SiteID.
                    sede = webfeelRepository.Sedes.Get(((AuthorizationRequest)request).SiteID);
                }
                catch (Exception)
                {
                    throw new BusinessException(ErroresInternos.SedeNoEncontrada + string.Format(" {0}", ((AuthorizationRequest)request).SiteID));
                }
                //busco el extID de la efector relacionado a la cobertura
                effExtCodes = webfeelRepository.EntityRelations.GetExternalIDs(
                    EntityID: cobertura.EntityID,
                    RolIDs: new List<int> { (int)Roles.Cobertura },
                    EntityRelatedID: effector.EntityID,
                    RolRelatedIDs: new List<int> { (int)Roles.Profesional },
                    RelationType: RelationTypes.SistemaExternoProfesional,
                    DateFrom: DateTime.Now,
                    DateTo: DateTime.Now,
                    campo: "ExternalID",
                    campoTipo: "ExternalIDType").ToList();


                // Both zero and several codes are rejected, which makes the later Single calls on
                // this list succeed.
                if (effExtCodes.Count != 1)
                    throw new BusinessException(ErroresInternos.EfectorNoRelacionadoConCobertura + " Efector: " + effector.EntityID + " - Cobertura: " + cobertura.EntityID);


                //busco el extID de la especialidad entity de webfeel relacionada a la cobertura
                medSpExtCodes = webfeelRepository.EntityRelations.GetExternalIDs(
                    EntityID: cobertura.EntityID,
                    RolIDs: new List<int> { (int)Roles.Cobertura },
                    EntityRelatedID: medSp.EntityID,
                    RolRelatedIDs: new List<int> { (int)Roles.Especialidad },
                    RelationType: RelationTypes.SistemaExternoEspecialidad,
                    DateFrom: DateTime.Now,
                    DateTo: DateTime.Now,
                    campo: "ExternalID",
                    campoTipo: "ExternalIDType").ToList();


                // Same exactly-one rule for the specialty code.
                if (medSpExtCodes.Count != 1)
                    throw new BusinessException(ErroresInternos.EspecialidadNoRelacionadoConCobertura + " Especialidad: " + medSp.EntityID + " - Cobertura: " + cobertura.EntityID);

                //se recuperan los CODES externos para cada entity para completar la request
                List<EntityRelationExternalID> prestacionesExtCodes = new List<EntityRelationExternalID>();
                // Practices marked locally get no external lookup, so their ExternalID is left as
                // it was.
                foreach (var item in request.Prestaciones)
                {
                    if (item.AuthorizationStatus?.ToUpperInvariant() != "FORZADA" && item.AuthorizationStatus?.ToUpperInvariant() != "CANCELADA" && item.AuthorizationStatus?.ToUpperInvariant() != "MANUAL")
                    {
                        var auxPracticesIds = webfeelRepository.EntityRelations.GetExternalIDs(
                        EntityID: cobertura.EntityID,
                        RolIDs: new List<int> { (int)Roles.Cobertura },
                        EntityRelatedID: item.Prestacion.EntityID,
                        RolRelatedIDs: null,
                        RelationType: RelationTypes.SistemaExternoPrestacion,
                        DateFrom: DateTime.Now,
                        DateTo: DateTime.Now,
                        campo: "ExternalID",
                        campoTipo: "ExternalIDType").ToList();

                        // Only an empty list is reported with a message; more than one code passes
                        // this check and fails at Single below.
                        if (auxPracticesIds.Count < 1)
                            throw new BusinessException(ErroresInternos.ServicioNoRelacionadoConCobertura + " Prestacion: " + item.Prestacion.EntityID + " - Cobertura: " + cobertura.EntityID);

                        // Mutates the request's own practice object; the same list is assigned to
                        // MedicalPractices below and read again by Do.
                        item.ExternalID = auxPracticesIds.Single().ExternalID;
                        prestacionesExtCodes.Add(auxPracticesIds.Single());
                    }
                }
                // All assignments happen only after every lookup has succeeded, so a failure
                // leaves authRequest without these fields.
                authRequest.MedicalSpeciality = medSp;
                authRequest.MedicalSpecialityExternalCode = medSpExtCodes.Single().ExternalID;

                authRequest.Effector = effector;
                authRequest.EffectorExternalCode = effExtCodes.Single().ExternalID;
                authRequest.EffectorExternalCodeType = effExtCodes.Single().ExternalIdType;

                // The request's practice list itself is shared, including the locally marked
                // practices, not just those sent for authorization.
                authRequest.MedicalPractices = request.Prestaciones;
                authRequest.Patient = pat;
                authRequest.Site = sede;
  

        }

        /// <summary>
        /// Maps a reply into appointment practice models. It first refreshes ExternalID on every
        /// request practice, including locally marked ones, requiring exactly one coverage relation
        /// each. It then builds one model per reply PR1 element, matched to a request practice by
        /// trimmed ExternalID. The locally marked request practices are appended unchanged at the
        /// end.
        /// </summary>
        public List<Webfeel.Models.Turnos.CitaPrestacion> ParsePracticesToModel(AuthorizationResponse response, AuthorizationRequest request)
        {
            //consultar datos de ids externos de cobertura
            using (new ValdeRix.Services.DBContext(dbConnectionFactory))
            {
                //Abro el contexto adicional de webfeel
                using (var webfeelCtx = new ValdeRix.Services.DBContext(webfeelConnectionFactory))
                {
                    webfeelRepository = new WebfeelRepository(webfeelCtx);
                    #region "Busco el cover"
                    //BuscamosConexodBLL.IO los datos de la cobertura
                    CoberturaConExtID buscaCobertura = BuscaCobertura(webfeelRepository, request.HealthCoverageID, hlserverAuthorizationBridge.HLServerEntityID);
                    // Only the coverage is needed here; its external IDs are not used.
                    Cobertura cobertura = buscaCobertura.Cobertura;
                    #endregion

                    // Unlike CompletaMapeosAutorizacion, this loop has no status filter, so a
                    // FORZADA practice without a coverage code makes Single throw.
                    foreach (var item in request.Prestaciones)
                    {
                        var practiceExtIDs = webfeelRepository.EntityRelations.GetExternalIDs(
                            EntityID: cobertura.EntityID,
                            RolIDs: new List<int> { (int)Roles.Cobertura },
                            EntityRelatedID: item.Prestacion.EntityID,
                            RolRelatedIDs: null,
                            RelationType: RelationTypes.SistemaExternoPrestacion,
                            DateFrom: DateTime.Now,
                            DateTo: DateTime.Now,
                            campo: "ExternalID",
                            campoTipo: "ExternalIDType").ToList();

                        // Single rejects zero and several codes; the value written here is what
                        // reply elements are matched against below.
                        item.ExternalID = practiceExtIDs.Single().ExternalID;
                    }
                }
            }

            // Devolvemos la respuesta mapeada.
            XDocument xdocRes = response.XMLResponse;

            //busco las prestaciones de la respuesta HLSRV
            var practices = xdocRes.XPathSelectElements("/ECLAIM/PR1S/PR1").ToList();

            //busco algunos datos de control
            string idControlFinanciador = xdocRes.XPathSelectElement("/ECLAIM/ZAU/ID_CONTROL_FINANCIADOR")?.Value;
            // The header state code decides, together with each practice code, the final status
            // below.
            string codigoEstadoAutorizacion = xdocRes.XPathSelectElement("/ECLAIM/ZAU/CODIGO_ESTADO_AUTORIZACION")?.Value;

            // Holds reply-derived models first, then the locally marked request practices.
            List<CitaPrestacion> practicesResponse = new List<CitaPrestacion>();
            foreach (XElement practObj in practices)
            {
                // Each reply element gets a new model; the header control ID is copied onto every
                // one.
                CitaPrestacion Prestacion = new CitaPrestacion();

                Prestacion.IdControlFinanciador = idControlFinanciador;
                Prestacion.ExternalID = practObj.XPathSelectElement("ID")?.Value;
                // The first request practice whose trimmed ExternalID equals the element's ID
                // supplies the practice and the requested quantity.
                var prestacionRel = request.Prestaciones.Where(r => r.ExternalID.Trim() == Prestacion.ExternalID.Trim()).FirstOrDefault();
                Prestacion.Prestacion = prestacionRel.Prestacion;
                Prestacion.Cantidad = prestacionRel.Cantidad;

                int setID;
                // A missing or non-numeric SET_ID leaves SetID at its default.
                if (int.TryParse(practObj.XPathSelectElement("SET_ID")?.Value, out setID))
                    Prestacion.SetID = setID;

                int authQ;
                // CANTIDAD_AUTORIZADAS is read as an int here, while ParsePracticesResponse reads
                // it as a decimal.
                if (int.TryParse(practObj.XPathSelectElement("CANTIDAD_AUTORIZADAS")?.Value, out authQ))
                    Prestacion.AuthorizationResponse.AuthorizedQuantity = authQ;

                // Either value stays null when its element is missing, and the status checks below
                // then skip this practice.
                Prestacion.AuthorizationResponse.ResponseCode = practObj.XPathSelectElement("CODIGO_ESTADO_AUTORIZACION")?.Value;
                Prestacion.AuthorizationResponse.ResponseMessage = practObj.XPathSelectElement("TEXTO_ESTADO_AUTORIZACION")?.Value;
                
                //Verifico si la prestacion se autorizo OK
                if (!String.IsNullOrEmpty(Prestacion.AuthorizationResponse.ResponseCode)) {
                    // "OK" needs both the practice code and the header code to start with "B".
                    // Practice "B1" with header "B" gives OK; practice "B1" with header "M2" ends
                    // as Rechazada below.
                    if (Prestacion.AuthorizationResponse.ResponseCode?.Substring(0, 1) == "B") {
                        if (codigoEstadoAutorizacion?.Substring(0, 1) == "B")
                        {
                            Prestacion.AuthorizationStatus = "OK";
                        }
                    }
                }
                //Verifico si la prestacion fue rechazada y tirar error con msg del servicio
                if (!String.IsNullOrEmpty(Prestacion.AuthorizationResponse.ResponseCode))
                {
                    // A practice code starting with "M" also appends its message and external ID
                    // to response.Message, so several rejections accumulate in one text.
                    if (Prestacion.AuthorizationResponse.ResponseCode?.Substring(0, 1) == "M")
                    {
                        Prestacion.AuthorizationStatus = "Rechazada";
                        response.Message += " " + Prestacion.AuthorizationResponse.ResponseMessage + "  Prestación ID: " + Prestacion.ExternalID + " ";
                    }
                }

                //setear en toda la respuesta un status si alguna prestacion es diferente a Authorization OK y FOrzada
                if (codigoEstadoAutorizacion?.Substring(0, 1) == "M")
                {
                    // A header code starting with "M" overrides any earlier status, so no practice
                    // stays "OK" in a rejected reply.
                    Prestacion.AuthorizationStatus = "Rechazada";
                }

                // Practices with other codes are added with no AuthorizationStatus set.
                practicesResponse.Add(Prestacion);    
            }

            // Appended as the request practice objects themselves, after all reply-derived models.
            foreach (var item in request.Prestaciones)
            {
                if (item.AuthorizationStatus?.ToUpperInvariant() == "FORZADA" || item.AuthorizationStatus?.ToUpperInvariant() == "CANCELADA" || item.AuthorizationStatus?.ToUpperInvariant() == "MANUAL" )
                {
                    practicesResponse.Add(item);
                }
            }

            // Order is reply elements in XML order, then the locally marked practices in request
            // order.
            return practicesResponse;
        }

        /// <summary>
        /// Called by Do after the response is stored, so response.ID is already set. Like
        /// ParsePracticesToModel it refreshes every practice's ExternalID, then builds one result
        /// per reply PR1 element and appends results for the locally marked practices. A null
        /// XMLResponse yields only the locally marked entries.
        /// </summary>
        public List<Webfeel.Models.Claims.AuthorizationPracticesResponse> ParsePracticesResponse(Webfeel.Models.Claims.AuthorizationResponse response, BaseRequest request)
        {
            // The reply is logged twice at debug level: once serialized with Json.NET and once as
            // the XDocument itself.
            var mensajejson = JsonConvert.SerializeObject(response.XMLResponse, Formatting.None);
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            log.Debug(mensajejson);
            log.Debug(response.XMLResponse);
            //consultar datos de ids externos de cobertura
            using (new ValdeRix.Services.DBContext(dbConnectionFactory))
            {
                //Abro el contexto adicional de webfeel
                using (var webfeelCtx = new ValdeRix.Services.DBContext(webfeelConnectionFactory))
                {
                    webfeelRepository = new WebfeelRepository(webfeelCtx);
                    #region "Busco el cover"
                    //BuscamosConexodBLL.IO los datos de la cobertura
                    CoberturaConExtID buscaCobertura = BuscaCobertura(webfeelRepository, request.HealthCoverageID, hlserverAuthorizationBridge.HLServerEntityID);
                    // Only the coverage entity is used, to scope the practice code lookups.
                    Cobertura cobertura = buscaCobertura.Cobertura;
                    #endregion
                    //obtengo los extiD de las prestaciones de AUTO de webfeel porque en la response no vienen los nombres
                    foreach (var item in request.Prestaciones)
                    {
                        var practiceExtIDs = webfeelRepository.EntityRelations.GetExternalIDs(
                            EntityID: cobertura.EntityID,
                            RolIDs: new List<int> { (int)Roles.Cobertura },
                            EntityRelatedID: item.Prestacion.EntityID,
                            RolRelatedIDs: null,
                            RelationType: RelationTypes.SistemaExternoPrestacion,
                            DateFrom: DateTime.Now,
                            DateTo: DateTime.Now,
                            campo: "ExternalID",
                            campoTipo: "ExternalIDType").ToList();


                        // Same exactly-one rule as in ParsePracticesToModel, applied to locally
                        // marked practices as well.
                        item.ExternalID = practiceExtIDs.Single().ExternalID;
                    }
                }
            }

            // Devolvemos la respuesta mapeada.
            var practicesResponse = new List<Webfeel.Models.Claims.AuthorizationPracticesResponse>();

            //busco las prestaciones de la respuesta HLSRV
            var practices = response.XMLResponse?.XPathSelectElements("/ECLAIM/PR1S/PR1").ToList() ?? new List<XElement>();

            //busco algunos datos de control
            string idControlFinanciador = response.XMLResponse?.XPathSelectElement("/ECLAIM/ZAU/ID_CONTROL_FINANCIADOR")?.Value;

            //pasarlo a una lista
            foreach (XElement practObj in practices)
            {
                // One result per PR1 element; the request practice is found by trimmed ExternalID
                // as in ParsePracticesToModel.
                var practNew = new Webfeel.Models.Claims.AuthorizationPracticesResponse();

                // The element's ID is the external practice code written onto the request
                // practices above.
                string PracticeExternalID = practObj.XPathSelectElement("ID")?.Value;

                // The first match wins when two request practices share an external code.
                var relPractice = request.Prestaciones.Where(r => r.ExternalID.Trim() == PracticeExternalID.Trim()).FirstOrDefault();

                // Carries only the matched practice; quantity comes from the reply, not from the
                // request.
                practNew.Prestacion = relPractice.Prestacion;

                int setID;
                // SET_ID links the result to the stored practice request row; when it is missing
                // SetID stays 0 and Do does not store the result.
                if (int.TryParse(practObj.XPathSelectElement("SET_ID")?.Value, out setID))
                    practNew.SetID = setID;

                decimal authQ;
                // Parsed as a decimal; a missing or malformed value leaves AuthorizedQuantity at
                // its default.
                if (decimal.TryParse(practObj.XPathSelectElement("CANTIDAD_AUTORIZADAS")?.Value, out authQ))
                    practNew.AuthorizedQuantity = authQ;

                // Ties every practice result to the response row Do just inserted.
                practNew.ResponseID = response.ID;
                // Code and message come straight from the element and may be null.
                practNew.ResponseCode = practObj.XPathSelectElement("CODIGO_ESTADO_AUTORIZACION")?.Value;
                practNew.ResponseMessage = practObj.XPathSelectElement("TEXTO_ESTADO_AUTORIZACION")?.Value;
                // Every reply-derived result carries the header control code as its authorization
                // code.
                practNew.AuthorizationCode = response.AuthorizationControlCode;
                practicesResponse.Add(practNew);
            }

            // Locally marked practices get SetID 0, so Do's storage loop skips them while the
            // caller still receives them.
            foreach (var item in request.Prestaciones)
            {
                var practNew = new Webfeel.Models.Claims.AuthorizationPracticesResponse();
                // A forced practice keeps its requested quantity and code, and carries the forcing
                // reason, copay and voucher number.
                if (item.AuthorizationStatus?.ToUpperInvariant() == "FORZADA")
                {
                    practNew.Prestacion = item.Prestacion;
                    practNew.SetID = 0;
                    // Requires Cantidad to be set on forced, cancelled and manual practices.
                    practNew.AuthorizedQuantity = item.Cantidad.Value;
                    practNew.ResponseID = response.ID;
                    practNew.ResponseCode = "F";
                    practNew.ResponseMessage = "Prestación Forzada";
                    practNew.AuthorizationCode = item.AuthorizationCode;
                    practNew.DescripcionForzado = item.MotivoDeForzado;
                    practNew.Copago = item.Copago;
                    practNew.NroBono = item.NroBono;
                    practicesResponse.Add(practNew);

                }
                else if (item.AuthorizationStatus?.ToUpperInvariant() == "CANCELADA")
                {
                    practNew.Prestacion = item.Prestacion;
                    practNew.SetID = 0;
                    practNew.AuthorizedQuantity = item.Cantidad.Value;
                    practNew.ResponseID = response.ID;
                    practNew.ResponseCode = "C";
                    practNew.ResponseMessage = "Prestación Cancelada";
                    practNew.DescripcionCancelacion = String.IsNullOrEmpty(item.MotivoCancelacion) ? "" : item.MotivoCancelacion;
                    practicesResponse.Add(practNew);
                }
                else if (item.AuthorizationStatus?.ToUpperInvariant() == "MANUAL")
                {
                    // A manual practice is reported with code "B", as the reply codes for
                    // authorized practices are read in ParsePracticesToModel.
                    practNew.Prestacion = item.Prestacion;
                    practNew.SetID = 0;
                    practNew.AuthorizedQuantity = item.Cantidad.Value;
                    practNew.ResponseID = response.ID;
                    practNew.ResponseCode = "B";
                    practNew.ResponseMessage = "Prestación Autorizada Manualmente";
                    practNew.AuthorizationCode = item.AuthorizationCode;
                    practNew.Copago = item.Copago;
                    practNew.NroBono = item.NroBono;
                    practicesResponse.Add(practNew);
                }
            }
            // Reply-derived results come first, then the locally marked ones in request order.
            return practicesResponse;

        }

        /// <summary>
        /// Valida que la empresa tenga habilitada la prestación ingresada
        /// </summary>
        private bool ValidarPrestacionEnSGH(int providerID, int sedeID, CitaPrestacion prestacion)
        {
            // Opens its own context on webfeelConnectionFactory. The external services factory
            // decides from the site whether the lookup is needed; when it is not, the method
            // returns true without checking anything.
            using (var dbContextEmpresaPrestaciones = new ValdeRix.Services.DBContext(webfeelConnectionFactory))
            {
                if (Zenmevo.ValdeRix.AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(dbContextEmpresaPrestaciones).HayQueBuscarEspecialidadesDisponibles(SedeID: sedeID))
                {
                    // Replaces the shared repository with one on this context, affecting any later
                    // reader of the field.
                    webfeelRepository = new WebfeelRepository(dbContextEmpresaPrestaciones);
                    // providerID is used as a company ID here; ManualAuthorize passes
                    // request.ProviderID.
                    var empresa = webfeelRepository.Empresas.Get(providerID);

                    // Looks for a SistemaExternoPrestacion relation from the company to the
                    // practice entity with the current time as both bounds.
                    var extIDs = webfeelRepository.EntityRelations.GetExternalIDs(
                        EntityID: empresa.EntityID,
                        RolIDs: new List<int> { (int)Roles.SistemaExterno },
                        EntityRelatedID: prestacion.Prestacion.EntityID,
                        RolRelatedIDs: null,
                        RelationType: RelationTypes.SistemaExternoPrestacion,
                        DateFrom: DateTime.Now,
                        DateTo: DateTime.Now,
                        campo: "ExternalID",
                        campoTipo: "ExternalIDType");

                    // Any matching code counts; its value is not checked.
                    return extIDs.ToList().Any();
                }
            }
            // Reached only when the site does not require the lookup.
            return true;
        }
    }
}
