/*
 * Process-wide singleton holding the application's settings, database connection factories, the
 * external-integration factory and the object mappers. Set must run before other instance members
 * are read: most properties forward to WebfeelSettings, which stays null until then, and
 * GetConnection needs the factory Set stores. Set also picks the ExternalIO factory, loading a
 * type named in the settings by reflection when both assembly and type are configured, and
 * otherwise using NoExternalIO. The static AutoMapper instance is built once when the type is
 * initialized and does not depend on Set.
 */
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.Resources;
using Zenmevo.ValdeRix.Util;
using Zenmevo.Webfeel.Models.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using AutoMapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix
{
    public sealed class AppConfig
    {
        /// <summary>
        /// volatile so that the double-checked read in Instance never sees a reference to an
        /// instance other threads have not finished publishing.
        /// </summary>
        private static volatile AppConfig _instance;
        private static readonly object syncRoot = new Object();

        #region Variables globales definidas en web.config
        public string AppID { get; private set; }
        public string AppName { get; private set; }
        /// <summary>
        /// Used by GetConnection; Set stores it unchecked, so a null factory only fails when a
        /// connection is requested.
        /// </summary>
        public IDbConnectionFactory DbConnectionFactory { get; private set; }
        /// <summary>
        /// Null when Set is called without the optional argument.
        /// </summary>
        public IDbConnectionFactory AuthorizationdbConnectionFactory { get; private set; }
        /// <summary>
        /// El "CodigoUnidadAtencion" que corresponde a la Entidad <code>MOLI</code> de O2000
        /// </summary>
        public string MoliEntityId
        {
            // Reads through WebfeelSettings, so this and every similar forwarding property throws
            // NullReferenceException if read before Set.
            get { return WebfeelSettings.MoliEntityId; }
        }
        /// <summary>
        /// El "CodigoUnidadAtencion" que corresponde a la Entidad <code>O2K</code> de O2000
        /// </summary>
        public string O2KEntityId
        {
            get { return WebfeelSettings.O2KEntityId; }
        }
        /// <summary>
        /// Lista de precios base de las prestaciones.
        /// Al hacer pedidos, cuando no sea posible encontrar la prestación en otra lista,
        /// se usará la prestación en esta lista.
        /// </summary>
        public string ListaPreciosBase
        {
            get { return WebfeelSettings.ListaPreciosBase; }
        }
        /// <summary>
        /// RoleID de Particular
        /// </summary>
        public int PlanParticularEntRoleID
        {
            get { return WebfeelSettings.PlanParticularEntRoleID; }
        }

        /// <summary>
        /// Para usar con IE unicamente
        /// </summary>
        public bool UseCollate
        {
            get { return WebfeelSettings.UseCollate; }
        }

        /// <summary>
        /// Para agregar un Convert al rid   where rid.entity_id = Convert(nvarchar(10), er.[EntityID]) 
        /// </summary>
        public bool CastEntRoleID
        {
            get { return WebfeelSettings.CastEntRoleID; }
        }

        public string ClientName
        {
            get { return WebfeelSettings.ClientName; }
        }

        public bool UseFacturacionAPI
        {
            get { return WebfeelSettings.UseFacturacionAPI; }
        }

        public bool UseCatalogMWAlfabeta
        {
            get { return WebfeelSettings.UseCatalogMWAlfabeta; }
        }

        public string TasyEntityId
        {
            get { return WebfeelSettings.TasyEntityId; }
        }

        public string SedeEVNEVEXProdID
        {
            get { return WebfeelSettings.SedeEVNEVEXProdID; }
        }

        public string SedeEVNEVEXVdesaID
        {
            get { return WebfeelSettings.SedeEVNEVEXVdesaID; }
        }

        public int ActTypeIdDatosPersonales
        {
            get { return WebfeelSettings.ActTypeIdDatosPersonales; }
        }

        public int ActTypeIdCandidato
        {
            get { return WebfeelSettings.ActTypeIdCandidato; }
        }

        public int ActTypeIdDisclaimer
        {
            get { return WebfeelSettings.ActTypeIdDisclaimer; }
        }

        public int? ActTypeIDDisclaimerVideoConsulta
        {
            get { return WebfeelSettings.ActTypeIDDisclaimerVideoConsulta; }
        }

        public int? ActTypeIDAttestation
        {
            get { return WebfeelSettings.ActTypeIDAttestation; }
        }

        public DatosPersonalesXmlPaths DatosPersonalesXmlPaths
        {
            get { return WebfeelSettings.DatosPersonalesXmlPaths; }
        }

        public RiesgoCaidaXMLPaths RiesgoCaidaXMLPaths
        {
            get { var r = WebfeelSettings.RiesgoCaidaXMLPaths; return r != null ? r : null; }
        }

        public InfoAdministrativaXMLPaths InfoAdministrativaXMLPaths
        {
            get { var r = WebfeelSettings.InfoAdministrativaXMLPaths; return r != null ? r : null; }
        }

        public Models.General.ResponsablePacienteXMLPaths ResponsablePacienteXMLPaths
        {
            get { var r = WebfeelSettings.ResponsablePacienteXMLPaths; return r != null ? r : null; }
        }

        public bool MultiEmpresa
        {
            get { return WebfeelSettings.MultiEmpresa; }
        }

        /// <summary>
        /// Assigned only by Set, which rejects null; until Set runs it is null.
        /// </summary>
        public WebfeelSettings WebfeelSettings { get; private set; }
        public ExternalIOFactory ExternalIOFactory { get; private set; }
        /// <summary>
        /// True only when both ExternalIOAssembly and ExternalIOFactoryType are non-blank and the
        /// type was loaded and instantiated.
        /// </summary>
        public bool HayExternalIO { get; private set; }
        // "name"/"connectionString"
        public Dictionary<string, string> ExtraConnectionStrings { get; } = new Dictionary<string, string>();

        #endregion

        /// <summary>
        /// Built during static initialization, so a configuration error here surfaces as a
        /// TypeInitializationException on first use of AppConfig. Maps copy members by matching
        /// names from the generic PersonRole and EntityRole entities onto the role-specific models;
        /// mapping a type pair not registered here throws at map time.
        /// </summary>
        public static readonly IMapper Mapper = new MapperConfiguration(cfg =>
        {
            //Ignorar llamadas al método "Aplly" que provocan errores
            cfg.ShouldMapMethod = m => false;

            //Map de entidad a tipos específicos (Mapeo de objetos)

            //PersonRole
            cfg.CreateMap<PersonRole, Paciente>();
            cfg.CreateMap<EntityRole, Paciente>();
            cfg.CreateMap<PersonRole, PacienteTemporario>();
            cfg.CreateMap<EntityRole, PacienteTemporario>();
            // Allows copying an already mapped Paciente into a PacienteTemporario directly.
            cfg.CreateMap<Paciente, PacienteTemporario>();
            cfg.CreateMap<PersonRole, Agendable>();
            cfg.CreateMap<EntityRole, Agendable>();
            cfg.CreateMap<PersonRole, AgendableQx>();
            cfg.CreateMap<EntityRole, AgendableQx>();
            cfg.CreateMap<PersonRole, AgendableEmergencias>();
            cfg.CreateMap<EntityRole, AgendableEmergencias>();
            cfg.CreateMap<PersonRole, Profesional>();
            cfg.CreateMap<EntityRole, Profesional>();
            cfg.CreateMap<PersonRole, Usuario>();
            cfg.CreateMap<EntityRole, Usuario>();
            cfg.CreateMap<PersonRole, UsuarioWeb>();
            cfg.CreateMap<EntityRole, UsuarioWeb>();
            cfg.CreateMap<PersonRole, Candidato>();
            cfg.CreateMap<EntityRole, Candidato>();

            //EntityRole
            cfg.CreateMap<EntityRole, Sede>();
            cfg.CreateMap<EntityRole, Prestador>();
            cfg.CreateMap<EntityRole, Empresa>();
            cfg.CreateMap<EntityRole, Especialidad>();
            cfg.CreateMap<EntityRole, Cobertura>();
            cfg.CreateMap<EntityRole, Plan>();
            cfg.CreateMap<EntityRole, SistemaExterno>();

            //EntityRelation
            cfg.CreateMap<EntityRelation, Dictionary<string, Object>>();
        }).CreateMapper();
#region Construc; Instance; Set
        /// <summary>
        /// Private so that Instance is the only way to obtain an AppConfig.
        /// </summary>
        private AppConfig()
        {
        }

        public static AppConfig Instance
        {
            get
            {
                // Double-checked: the unlocked test skips locking once the instance exists, and
                // the locked re-test stops two threads that both saw null from each creating one.
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new AppConfig();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// May be called again; each call overwrites every value below and rebuilds Mappers and the
        /// ExternalIO factory.
        /// </summary>
        public void Set(IDbConnectionFactory dbConnectionFactory, string appID, string appName, WebfeelSettings webfeelSettings, IDbConnectionFactory authorizationdbConnectionFactory = null)
        {
            DbConnectionFactory = dbConnectionFactory;
            AuthorizationdbConnectionFactory = authorizationdbConnectionFactory;
            AppID = appID;
            AppName = appName;
            // webfeelSettings is the only validated argument, and it is checked after the earlier
            // assignments, so when it throws the two factories, AppID and AppName have already
            // been replaced.
            WebfeelSettings = webfeelSettings ?? throw new ArgumentNullException("webfeelSettings");

            //Mappers
            Mappers = new Util.Mappers();

            //Factory "ExternalIO" para acceder a integración con sist. externos
            ExternalIOFactory = null;
            // Both settings are required; if either is blank or whitespace, the NoExternalIO
            // branch is taken.
            var assembly = webfeelSettings.ExternalIOAssembly;
            var factory = webfeelSettings.ExternalIOFactoryType;
            if (!String.IsNullOrWhiteSpace(assembly) && !String.IsNullOrWhiteSpace(factory))
            {
                // Forms an assembly-qualified name, for example factory "Ns.Factory" and assembly
                // "Lib" give "Ns.Factory, Lib".
                var assemblyQualifiedName = factory + ", " + assembly;
                // throwOnError makes Set throw when the type or assembly cannot be found;
                // ignoreCase allows the configured type name to differ in letter case.
                var type = Type.GetType(assemblyQualifiedName, throwOnError: true, ignoreCase: true);
                // Requires the configured type to have a public parameterless constructor,
                // otherwise Set throws here.
                var obj = Activator.CreateInstance(type);
                // The as cast yields null when the created object is not an ExternalIOFactory.
                ExternalIOFactory = obj as ExternalIOFactory;
                log4net.LogManager.GetLogger(typeof(AppConfig)).Info("Creada instancia de ExternalIO");
                HayExternalIO = true;
            }
            else
            {
                // In this branch ExternalIOFactory is never null and HayExternalIO is false.
                ExternalIOFactory = new NoExternalIO();
                HayExternalIO = false;
            }
        }

        /// <summary>
        /// Static, yet assigned by the instance method Set, so every call to Set replaces it for
        /// the whole process.
        /// </summary>
        public static Util.Mappers Mappers;
        #endregion

        public IDbConnection GetConnection()
        {
            // Creates a new connection on each call; the caller owns it and must dispose it.
            return DbConnectionFactory.CreateConnection();
        }
    }
}
