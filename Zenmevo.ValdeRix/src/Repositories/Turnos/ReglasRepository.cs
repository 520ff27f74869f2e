/*
 * Repository for turno rules (Regla) over ReglasIO. Reads and writes run on the DBContext's
 * connection and transaction. The search methods can turn company names into site ids before
 * querying: each name is resolved through the EmpresaSede repository, and its sites' EntRoleIDs
 * are collected. SearchABM passes its paging and sorting arguments straight through without any
 * company resolution.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
  public class ReglasRepository : ServiceWithDbContext
  {
    private readonly ReglasIO reglasIO;
    private readonly EmpresaSedeRepository empresasRepository;

    public ReglasRepository(Services.DBContext dBContext) : base(dBContext)
    {
      // Sharing the context's connection and transaction makes every rule read and write part of
      // whatever transaction the caller holds.
      reglasIO = new ReglasIO(_dbContext.Connection, _dbContext.Transaction);
      // Built on the same context, so company lookups run on the same connection and transaction.
      empresasRepository = new WebfeelRepository(_dbContext).EmpresaSedes;
    }

    public Regla Get(int id) => reglasIO.Get(id);

    public void Delete(int id, string user)
    {
      reglasIO.Borrar(id, user, false);
    }

    /// <summary>
    /// Site filter resolution works as follows. With sede null and Empresas given, all sites of
    /// those companies are used, and with sede 5 the filter is [5] and Empresas is ignored. With
    /// sede 0 or negative, or with both null, the filter is an empty list.
    /// </summary>
    public List<Regla> Search(int? efector = null, int? especialidad = null, int? sede = null, DateTime? fechaDesde = null, DateTime? fechaHasta = null, bool incluirInactivas = false, IEnumerable<string> Empresas = null)
    {
      List<int> sedes = new List<int>();
      if (!sede.HasValue && Empresas != null)
      {
        sedes = GetSedesFromEmpresas(Empresas);
      }
      if (sede.HasValue && sede > 0)
      {
        sedes.Add(sede.Value);
      }
    
      return reglasIO.Get(efector, especialidad, sedes, fechaDesde, fechaHasta, incluirInactivas);
    }

    public List<Regla> Search(List<int> EfectorIDs = null,
                              List<int> EspecialidadIDs = null,
                              List<int> SedeIDs = null,
                              DateTime? fechaDesde = null,
                              DateTime? fechaHasta = null,
                              bool incluirInactivas = false,
      IEnumerable<string> Empresas = null)
    {
     // Companies are consulted only when SedeIDs is null; an explicitly passed empty list is kept.
     // Unlike the first overload, null SedeIDs with null Empresas reaches ReglasIO as null.
     if(SedeIDs == null && Empresas != null)
      {
        SedeIDs = GetSedesFromEmpresas(Empresas);
      }
      return reglasIO.Get(EfectorIDs, EspecialidadIDs, SedeIDs, fechaDesde, fechaHasta, incluirInactivas);
    }

    public PagedList<Regla> SearchABM(List<int> EfectorIDs = null,
                              List<int> EspecialidadIDs = null,
                              List<int> SedeIDs = null,
                              DateTime? fechaDesde = null,
                              DateTime? fechaHasta = null,
                              bool incluirInactivas = false,
                              string schema = null, int? start = null, int? limit = null, string sort = null, string dir = null, string mensajeDescrip = null)
    {
      return reglasIO.GetABM(
             EfectorIDs: EfectorIDs,
                           EspecialidadIDs: EspecialidadIDs,
                           SedeIDs: SedeIDs,
                           fechaDesde: fechaDesde,
                           fechaHasta: fechaHasta,
                           incluirInactivas: incluirInactivas, 
                           schema: schema,
                           start: start,
                           limit: limit,
                           sort: sort,
                           dir: dir,
                           mensajeDescrip: mensajeDescrip);
    }

    /// <summary>
    /// By default the save is treated as non-external and keeps history.
    /// </summary>
    public Regla Guardar(Regla regla, bool procesoExterno = false, bool guardarHistorico = true) => reglasIO.Guardar(regla, procesoExterno, guardarHistorico);

    public IEnumerable<Regla> GetHistoricos(int ID)
    {
      return reglasIO.GetHistorico(ID);
    }

    /// <summary>
    /// Collects EntRoleID of the sites of each company entry; "*" stands for every company.
    /// </summary>
    private List<int> GetSedesFromEmpresas(IEnumerable<string> empresas)
    {
      List<int> res = new List<int>();
      // GetByFilter runs once per entry and duplicates are not removed. For example, two entries
      // matching the same company add its EntRoleIDs twice.
      foreach (string empresa in empresas)
      {
        IEnumerable<Sede> s = empresasRepository.GetByFilter(new[] { empresa }).SelectMany(e => e.Sedes);
        if (s != null)
        {
          res.AddRange(s.Select(sede => sede.EntRoleID));
        }
      }

      return res;
    }
  }
}
