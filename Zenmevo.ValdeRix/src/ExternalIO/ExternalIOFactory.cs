/*
 * Abstract factory through which callers obtain concrete external-system components. IO adapters
 * are built on a raw IDbConnection, and service classes are built on a Webfeel DBContext. The
 * factory can also supply the external connection itself. A concrete subclass decides which
 * implementation stands behind each member. A caller can first get a connection from a
 * GetExternalConnection overload and then pass it to the matching Get...ExternalIO method, or to
 * the bonos, autorizacion or copago services.
 */
using System.Data;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ExternalIO
{
  public abstract class ExternalIOFactory
  {
    public abstract PacientesExternalIO GetPacientesExternalIO(IDbConnection connection);
    public abstract TurnosExternalIO GetTurnosExternalIO(IDbConnection connection);
    public abstract NormasOperativasExternalIO GetNormasOperativasExternalIO(IDbConnection connection);
    public abstract AgendaExternalIO GetAgendaExternalIO(IDbConnection connection);

    public abstract ImpuestosExternalServices GetImpuestosExternalServices(DBContext webfeelDbContext);
    public abstract PacientesExternalServices GetPacientesExternalServices(DBContext webfeelDbContext);
    public abstract TurnosExternalServices GetTurnosExternalServices(DBContext webfeelDbContext);
    public abstract AgendaExternalServices GetAgendaExternalServices(DBContext webfeelDbContext);
    public abstract EspecialidadExternalServices GetEspecialidadExternalServices(DBContext webfeelDbContext);
    public abstract RecetaExternalServices GetRecetaExternalServices(DBContext webfeelDbContext);
    public abstract AgendablesExternalServices GetAgendablesExternalServices(DBContext webfeelDbContext);
    public abstract CoberturasExternalServices GetCoberturasExternalServices(DBContext webfeelDbContext);
    /// <summary>
    /// The only factory member that takes neither a connection nor a context.
    /// </summary>
    public abstract MappingServices GetMappingServices();
    public abstract SedesExternalServices GetSedesExternalServices(DBContext webfeelDbContext);
    public abstract BonosExternalService GetBonosExternalService(IDbConnection connection);
    public abstract AutorizacionExternalService GetAutorizacionExternalService(IDbConnection connection);
    public abstract CopagoExternalService GetCopagoExternalService(IDbConnection connection);
    public abstract EmpresaServices GetEmpresaServices(DBContext webfeelDbContext);

    /// <summary>
    /// Three ways to obtain the external connection: the implementation's default, one chosen for a
    /// given Empresa, or one built from an explicit connection string.
    /// </summary>
    public abstract IDbConnection GetExternalConnection();
    public abstract IDbConnection GetExternalConnection(Empresa empresa);
    public abstract IDbConnection GetExternalConnection(string connectionString);

    /// <summary>
    /// The only non-abstract member: it returns null unless a subclass overrides it, so callers
    /// must check the result before using it.
    /// </summary>
    public virtual FacturacionExternalServices GetFacturacionExternalServices(DBContext webfeelDbContext) => null;
  }
}
