/*
 * Gathers the data repositories behind one object that shares a single DBContext. Each property
 * creates its repository on first read, stores it in its backing field and returns that same
 * instance afterward. Nothing is built until a property is read. Repositories that create their IO
 * objects in their own constructors keep the context's transaction as it was at that first read.
 * Those that rebuild IO per call see the transaction current at each call.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Repositories.Turnos;

namespace Zenmevo.ValdeRix.Repositories
{
    public class WebfeelRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Only stores the context. No sub-repository exists until its property is first read.
        /// </summary>
        public WebfeelRepository(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Backing fields are declared in no fixed order relative to their properties. Each one
        /// starts null, and that null is what triggers creation.
        /// </summary>
        private ActRepository actRepository;
        /// <summary>
        /// Same lazy pattern as every property here: a null field is filled with a new repository
        /// on the shared _dbContext, then returned. Later reads return the cached instance.
        /// </summary>
        public ResourceAttributeRepository ResourceAttribute { get { resourceAttributeRepository = resourceAttributeRepository ?? new ResourceAttributeRepository(_dbContext); return resourceAttributeRepository; } }
        public ActTypesRepository ActTypes { get { actTypesRepository = actTypesRepository ?? new ActTypesRepository(_dbContext); return actTypesRepository; } }
        public ActRepository Acts { get { actRepository = actRepository ?? new ActRepository(_dbContext); return actRepository; } }
        private ActTypesRepository actTypesRepository;
        private AgendablesRepository agendablesRepository;
        public AgendablesRepository Agendables { get { agendablesRepository = agendablesRepository ?? new AgendablesRepository(_dbContext); return agendablesRepository; } }
        private AgendablesEmergenciasRepository agendablesEmergenciasRepository;
        public AgendablesEmergenciasRepository AgendablesEmergencias { get { agendablesEmergenciasRepository = agendablesEmergenciasRepository ?? new AgendablesEmergenciasRepository(_dbContext); return agendablesEmergenciasRepository; } }
        private AgendablesQxRepository agendablesQxRepository;
        public AgendablesQxRepository AgendablesQx { get { agendablesQxRepository = agendablesQxRepository ?? new AgendablesQxRepository(_dbContext); return agendablesQxRepository; } }
        private AgendasRepository agendasRepository;
        public AgendasRepository Agendas { get { agendasRepository = agendasRepository ?? new AgendasRepository(_dbContext); return agendasRepository; } }
        private PrestadorRepository prestadoresRepository;
        public PrestadorRepository Prestadores { get { prestadoresRepository = prestadoresRepository ?? new PrestadorRepository(_dbContext); return prestadoresRepository; } }
        private CoberturasRepository coberturasRepository;
        /// <summary>
        /// Unlike most entries, Coberturas is built with a fixed string argument alongside the
        /// context. A different value would need a separate instance, since this one is cached.
        /// </summary>
        public CoberturasRepository Coberturas { get { coberturasRepository = coberturasRepository ?? new CoberturasRepository(_dbContext, "DENOMINACION"); return coberturasRepository; } }
        private EmpresasRepository empresasRepository;
        public EmpresasRepository Empresas { get { empresasRepository = empresasRepository ?? new EmpresasRepository(_dbContext); return empresasRepository; } }
        private EmpresaSedeRepository empresaSedeRepository;
        /// <summary>
        /// EmpresaSedes is built with a fixed int argument, which stays with the cached instance
        /// for the life of this object.
        /// </summary>
        public EmpresaSedeRepository EmpresaSedes { get { empresaSedeRepository = empresaSedeRepository ?? new EmpresaSedeRepository(_dbContext, 10); return empresaSedeRepository; } }
        private EntityRelationRepository entityRelationRepository;
        public EntityRelationRepository EntityRelations { get { entityRelationRepository = entityRelationRepository ?? new EntityRelationRepository(_dbContext); return entityRelationRepository; } }
        private EntityRoleRepository entityRoleRepository;
        public EntityRoleRepository EntityRoles { get { entityRoleRepository = entityRoleRepository ?? new EntityRoleRepository(_dbContext); return entityRoleRepository; } }
        private Especialidades especialidadesRepository;
        public Especialidades Especialidades { get { especialidadesRepository = especialidadesRepository ?? new Especialidades(_dbContext); return especialidadesRepository; } }
        private FileTypeRepository fileTypeRepository;
        public FileTypeRepository FileType { get { fileTypeRepository = fileTypeRepository ?? new FileTypeRepository(_dbContext); return fileTypeRepository; } }
        private GenericKeysRepository genericKeysRepository;
        public GenericKeysRepository GenericKeys { get { genericKeysRepository = genericKeysRepository ?? new GenericKeysRepository(_dbContext); return genericKeysRepository; } }
        private PatientRepository patientRepository;
        public PatientRepository Patients { get { patientRepository = patientRepository ?? new PatientRepository(_dbContext); return patientRepository; } }
        private PersonRepository personRepository;
        public PersonRepository Persons { get { personRepository = personRepository ?? new PersonRepository(_dbContext); return personRepository; } }
        private PersonRoleRepository personRoleRepository;
        public PersonRoleRepository PersonRoles { get { personRoleRepository = personRoleRepository ?? new PersonRoleRepository(_dbContext); return personRoleRepository; } }
        private PlanesRepository planesRepository;
        /// <summary>
        /// Planes also takes a fixed string argument at creation, as Coberturas does.
        /// </summary>
        public PlanesRepository Planes { get { planesRepository = planesRepository ?? new PlanesRepository(_dbContext, "PLAN"); return planesRepository; } }
        private PrestacionesRepository prestacionesRepository;
        public PrestacionesRepository Prestaciones { get { prestacionesRepository = prestacionesRepository ?? new PrestacionesRepository(_dbContext); return prestacionesRepository; } }
        private ProfesionalesRepository profesionalesRepository;
        public ProfesionalesRepository Profesionales { get { profesionalesRepository = profesionalesRepository ?? new ProfesionalesRepository(_dbContext); return profesionalesRepository; } }
        private RolesRepository rolesRepository;
        /// <summary>
        /// Inside this class, the name Roles refers to this property.
        /// </summary>
        public RolesRepository Roles { get { rolesRepository = rolesRepository ?? new RolesRepository(_dbContext); return rolesRepository; } }
        private SedeRepository sedeRepository;
        public SedeRepository Sedes { get { sedeRepository = sedeRepository ?? new SedeRepository(_dbContext); return sedeRepository; } }
        private TasksRepository tasksRepository;
        /// <summary>
        /// TasksRepository.Insert begins and commits a transaction on this shared context.
        /// Repositories that build IO per call will use that transaction while it is open.
        /// </summary>
        public TasksRepository Tasks { get { tasksRepository = tasksRepository ?? new TasksRepository(_dbContext); return tasksRepository; } }
        private TblFilesRepository tblFilesRepository;
        /// <summary>
        /// TblFilesRepository rebuilds its IO on every call, so it follows the context's current
        /// transaction rather than the one at first read.
        /// </summary>
        public TblFilesRepository TblFiles { get { tblFilesRepository = tblFilesRepository ?? new TblFilesRepository(_dbContext); return tblFilesRepository; } }
        private UsersRepository usersRepository;
        /// <summary>
        /// UsersRepository builds its UsuarioIO on first read, so it keeps the transaction the
        /// context held at that moment.
        /// </summary>
        public UsersRepository Users { get { usersRepository = usersRepository ?? new UsersRepository(_dbContext); return usersRepository; } }
        private WebUsersRepository webUsersRepository;
        public WebUsersRepository WebUsers { get { webUsersRepository = webUsersRepository ?? new WebUsersRepository(_dbContext); return webUsersRepository; } }
        private SistemasExternosRepository sistemasExternosRepository;
        /// <summary>
        /// The backing field webfeelTurnosRepository is declared further down. The order of
        /// declaration does not affect the lazy creation.
        /// </summary>
        public WebfeelTurnosRepository Turnos { get { webfeelTurnosRepository = webfeelTurnosRepository ?? new WebfeelTurnosRepository(_dbContext); return webfeelTurnosRepository; } }
        /// <summary>
        /// SistemasExternosRepository also builds its IO in its constructor, so the transaction it
        /// uses is fixed when this property is first read.
        /// </summary>
        public SistemasExternosRepository SistemasExternos { get { sistemasExternosRepository = sistemasExternosRepository ?? new SistemasExternosRepository(_dbContext); return sistemasExternosRepository; } }
        private FeriadosRepository feriadosRepository;
        public FeriadosRepository Feriados { get { feriadosRepository = feriadosRepository ?? new FeriadosRepository(_dbContext); return feriadosRepository; } }
        private EspacioFisicoRepository espacioFisicoRepository;
        public EspacioFisicoRepository EspacioFisico { get { espacioFisicoRepository = espacioFisicoRepository ?? new EspacioFisicoRepository(_dbContext); return espacioFisicoRepository; } }
        /// <summary>
        /// These two fields back the Turnos and ResourceAttribute properties declared above.
        /// </summary>
        private WebfeelTurnosRepository webfeelTurnosRepository;
        private ResourceAttributeRepository resourceAttributeRepository;
        private ExternalConfigRepository externalConfigRepository;
        /// <summary>
        /// The property shares its type's name, so inside this class ExternalConfigRepository
        /// refers to the property rather than the type.
        /// </summary>
        public ExternalConfigRepository ExternalConfigRepository { get { externalConfigRepository = externalConfigRepository ?? new ExternalConfigRepository(_dbContext); return externalConfigRepository; } }
        private ReglasTotemRepository reglasTotemRepository;
        public ReglasTotemRepository ReglasTotem { get { reglasTotemRepository = reglasTotemRepository ?? new ReglasTotemRepository(_dbContext); return reglasTotemRepository; } }
        private DWCitasRepository dwCitasRepository;
        public DWCitasRepository DWCitas { get { dwCitasRepository = dwCitasRepository ?? new DWCitasRepository(_dbContext); return dwCitasRepository; } }
        private ServicesRepository servicesRepository;
        /// <summary>
        /// The last repository in the group follows the same create-once pattern on the shared
        /// context.
        /// </summary>
        public ServicesRepository Services { get { servicesRepository = servicesRepository ?? new ServicesRepository(_dbContext); return servicesRepository; } }
    }
}
