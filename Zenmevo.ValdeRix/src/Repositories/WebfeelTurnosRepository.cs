/*
 * Groups the turn-scheduling repositories behind one object so that all of them share a single
 * DBContext, and with it one connection and transaction. Each sub-repository is created on first
 * access and cached in its field, so later reads of the same property return the same instance.
 */
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.Repositories
{
    public class WebfeelTurnosRepository : ServiceWithDbContext
    {
        public WebfeelTurnosRepository(DBContext dBContext) : base(dBContext)
        {
        }

        private AttestationRepository attestationRepository;

        /// <summary>
        /// The null-coalescing assignment constructs the repository only on the first read. Every
        /// property below follows the same pattern and passes the same _dbContext.
        /// </summary>
        public AttestationRepository Attestation => attestationRepository = attestationRepository ?? new AttestationRepository(_dbContext);

        private CitasRepository citasRepository;
        public CitasRepository Citas => citasRepository = citasRepository ?? new CitasRepository(_dbContext);

        private FeriadosRepository feriadosRepository;
        public FeriadosRepository Feriados => feriadosRepository = feriadosRepository ?? new FeriadosRepository(_dbContext);

        private RecesosRepository recesosRepository;
        public RecesosRepository Recesos => recesosRepository = recesosRepository ?? new RecesosRepository(_dbContext);

        private RecepcionRepository recepcionRepository;
        public RecepcionRepository Recepciones => recepcionRepository = recepcionRepository ?? new RecepcionRepository(_dbContext);

        private RecepcionColaRepository recepcionColaRepository;
        public RecepcionColaRepository RecepcionCola => recepcionColaRepository = recepcionColaRepository ?? new RecepcionColaRepository(_dbContext);

        private ReglasRepository reglasRepository;
        public ReglasRepository Reglas => reglasRepository = reglasRepository ?? new ReglasRepository(_dbContext);

        private SesionesRepository sesionesRepository;
        public SesionesRepository Sesiones => sesionesRepository = sesionesRepository ?? new SesionesRepository(_dbContext);

        private TurnosLogRepository turnosLogRepository;
        /// <summary>
        /// Unlike its siblings, this property keeps the Repository suffix in its name.
        /// </summary>
        public TurnosLogRepository TurnosLogRepository => turnosLogRepository = turnosLogRepository ?? new TurnosLogRepository(_dbContext);


    }
}
