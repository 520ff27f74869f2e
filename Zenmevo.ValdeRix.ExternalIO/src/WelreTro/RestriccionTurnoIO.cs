/*
 * Reads appointment-count restriction rules with Dapper and rebuilds each rule, with its periods,
 * company and branch scopes, inclusions and exclusions, from one flat joined result set. It also
 * adds and deletes the per-appointment counter rows that the query counts as occupied slots.
 * GetRestriccionesTurnos builds its WHERE clause from the arguments, splits each row into six
 * objects and folds them into one RestriccionTurno per IDRegla. Every method logs a failure and
 * rethrows it as ExternalException.
 */
using Dapper;
using log4net;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
  internal class RestriccionTurnoIO
  {
    /// <summary>
    /// Supplied by the caller; this class never opens, closes or disposes it.
    /// </summary>
    private IDbConnection _connection = null;

    public RestriccionTurnoIO(IDbConnection connection)
    {
      _connection = connection;
    }

    /// <summary>
    /// A null empresaID, sedeID or coberturaID adds no filter for it. When soloAgotadas is true,
    /// only rows whose period has reached CantPermitida are kept.
    /// </summary>
    public IEnumerable<RestriccionTurno> GetRestriccionesTurnos(
      DateTime fechaDesde, DateTime fechaHasta, string empresaID, string sedeID, int? coberturaID, bool soloAgotadas
    )
    {
      try
      {
        // Each NULL AS column is a split marker named in splitOn, so Dapper starts the next object
        // at that column; renaming or removing one shifts every later mapping. The LEFT JOINs
        // repeat a rule and period row for each combination of scope, inclusion and exclusion,
        // which is why the mapping below deduplicates by ID.
        string cmdText = @"
SELECT
	C.IDRegla,
	C.CoberturaID,
	NULL AS C,
	P.IDPeriodo,
	P.FechaDesde,
	P.FechaHasta,
	P.CantPermitida,
	(
		SELECT 
			COUNT(*) 
		FROM 
			RestriccionCantTurnosCoberturaCitas CC
		WHERE 
			CC.IDRegla = C.IDRegla 
		AND 
			CC.IDPeriodo = P.IDPeriodo
	) CantidadOcupada,
	NULL AS P,
	ScEmp.IDScope,
	ScEmp.RoleID ,
	ScEmp.EntityID,
	NULL AS ScEmp,
	ScSede.IDScope,
	ScSede.RoleID,
	ScSede.EntityID,
	NULL AS ScSede,
	I.IDInclusion,
	I.RoleID,
	I.EntRoleID,
	I.EntityID,
	NULL AS I,
	E.IDExclusion,
	E.RoleID,
	E.EntRoleID,
	E.EntityID
FROM 
	RestriccionCantTurnosCobertura C
INNER JOIN 
	RestriccionCantTurnosCoberturaPeriodos P 
ON 
	P.IDRegla = C.IDRegla -- Cuando
LEFT JOIN 
	RestriccionCantTurnosCoberturaScopes ScEmp 
ON 
	ScEmp.IDRegla = C.IDRegla 
AND 
	ScEmp.RoleID = 995 -- Empresas donde
LEFT JOIN 
	RestriccionCantTurnosCoberturaScopes ScSede 
ON 
	ScSede.IDRegla = C.IDRegla 
AND 
	ScSede.RoleID = 994 -- Sedes
LEFT JOIN 
	RestriccionCantTurnosCoberturaInclusiones I 
ON
	I.IDRegla = C.IDRegla  -- Prestacion Incluidas
LEFT JOIN 
	RestriccionCantTurnosCoberturaExclusiones E 
ON 
	E.IDRegla = C.IDRegla -- Especilidades Excluidas";

        var paramWhere = new List<string>();

        // Overlap test between the period and the requested range, with null bounds open-ended.
        // For example, a period from 1 to 10 March and a request from 5 to 20 March pass, since 1
        // <= 20 and 5 <= 10. The last two conditions reject periods or ranges whose start is after
        // their end.
        paramWhere.Add(
          @"
	(
		(p.FechaDesde IS null OR @fechaHasta IS null OR p.FechaDesde <= @fechaHasta) 
	AND 
		(@fechaDesde IS null OR p.FechaHasta IS null OR @fechaDesde <= p.FechaHasta) 
	AND 
		(p.FechaDesde IS null OR p.FechaHasta IS null OR p.FechaDesde <= p.FechaHasta) 
	AND 
		(@fechaDesde IS null OR @fechaHasta IS null OR @fechaDesde <= @fechaHasta)
	)"
        );

        if (coberturaID != null)
          paramWhere.Add("\n\tC.CoberturaID = @coberturaID");

        // A rule with no company scope row gets a NULL EntityID from the LEFT JOIN and still
        // matches, so unscoped rules apply to every company; the branch filter works the same way.
        if (empresaID != null)
          paramWhere.Add("\n\t(ScEmp.EntityID IS NULL OR ScEmp.EntityID = @EmpresaID)");

        if (sedeID != null)
          paramWhere.Add("\n\t(ScSede.EntityID IS NULL OR ScSede.EntityID = @SedeID)");

        // Repeats the CantidadOcupada subquery because a SELECT alias cannot be referenced in
        // WHERE.
        if (soloAgotadas)
          paramWhere.Add(
            @"
	(
		SELECT 
			COUNT(*) 
		FROM 
			RestriccionCantTurnosCoberturaCitas CC
		WHERE 
			CC.IDRegla = C.IDRegla 
		AND 
			CC.IDPeriodo = P.IDPeriodo
	) >= P.CantPermitida
	"
          );
        
        // The date clause is always present, so WHERE is never empty.
        cmdText += "\nWHERE" + String.Join("\nAND", paramWhere);
        cmdText += "\nORDER BY C.IDRegla";

        var paramsCmd = new {
          fechaDesde = fechaDesde, fechaHasta = fechaHasta, coberturaID = coberturaID, empresaID = empresaID, sedeID = sedeID
        };

        List<RestriccionTurno> restriccionesTurnos = new List<RestriccionTurno>();

        RestriccionTurno thisRestriccionTurnos = null;

        // The callback returns null and its result is discarded; rules are gathered through the
        // captured list and thisRestriccionTurnos instead.
        _connection.Query<
          RestriccionTurno,
          RestriccionTurnoPeriodo,
          RestriccionTurnoScope,
          RestriccionTurnoScope,
          RestriccionTurnoInclusion,
          RestriccionTurnoExclusion,
          RestriccionTurno
        >(cmdText,
          (
            _RestriccionTurno,
            _RestriccionTurnoPeriodo,
            _RestriccionTurnoScopeEmp,
            _RestriccionTurnoScopeSede,
            _RestriccionTurnoInclusion,
            _RestriccionTurnoExclusion
          ) => {
            // A change of IDRegla closes the previous rule and stores it. This relies on ORDER BY
            // C.IDRegla, because rows of one rule that are not adjacent would produce duplicate
            // rules. On the first row thisRestriccionTurnos is null, so the comparison always
            // differs.
            if (_RestriccionTurno.IDRegla != thisRestriccionTurnos?.IDRegla)
            {
              if (thisRestriccionTurnos != null)
                restriccionesTurnos.Add(thisRestriccionTurnos);

              thisRestriccionTurnos = _RestriccionTurno;
            }              

            if (_RestriccionTurnoPeriodo?.IDPeriodo != null) {
              RestriccionTurnoPeriodo thisRestriccionTurnosPeriodo = null;

              if (thisRestriccionTurnos.Periodos == null)
                thisRestriccionTurnos.Periodos = new List<RestriccionTurnoPeriodo>();

              // The same period arrives on several rows, so the instance already stored for that
              // IDPeriodo is reused and scopes accumulate on a single object.
              if (thisRestriccionTurnos.Periodos.Any(p => p.IDPeriodo == _RestriccionTurnoPeriodo.IDPeriodo))
                thisRestriccionTurnosPeriodo = thisRestriccionTurnos.Periodos.Single(p => p.IDPeriodo == _RestriccionTurnoPeriodo.IDPeriodo);
              else {
                thisRestriccionTurnosPeriodo = _RestriccionTurnoPeriodo;
                thisRestriccionTurnos.Periodos.Add(thisRestriccionTurnosPeriodo);
              }

              // Scopes join on the rule, not the period, so every period of a rule receives the
              // same company and branch scopes, each added once per IDScope.
              if (_RestriccionTurnoScopeEmp?.IDScope != null) {
                if (thisRestriccionTurnosPeriodo.Scopes == null)
                  thisRestriccionTurnosPeriodo.Scopes = new List<RestriccionTurnoScope>();

                if (!thisRestriccionTurnosPeriodo.Scopes.Any(s => s.IDScope == _RestriccionTurnoScopeEmp.IDScope))
                  thisRestriccionTurnosPeriodo.Scopes.Add(_RestriccionTurnoScopeEmp);
              }

              if (_RestriccionTurnoScopeSede?.IDScope != null) {
                if (thisRestriccionTurnosPeriodo.Scopes == null)
                  thisRestriccionTurnosPeriodo.Scopes = new List<RestriccionTurnoScope>();

                if (!thisRestriccionTurnosPeriodo.Scopes.Any(s => s.IDScope == _RestriccionTurnoScopeSede.IDScope))
                  thisRestriccionTurnosPeriodo.Scopes.Add(_RestriccionTurnoScopeSede);
              }
            }

            if (_RestriccionTurnoInclusion?.IDInclusion != null) {
              // An IDInclusion of 0 is skipped just like a missing one; exclusions below follow
              // the same rule.
              if (_RestriccionTurnoInclusion?.IDInclusion != 0) {
                if (thisRestriccionTurnos.Inclusiones == null)
                  thisRestriccionTurnos.Inclusiones = new List<RestriccionTurnoInclusion>();

                if (!thisRestriccionTurnos.Inclusiones.Any(p => p.IDInclusion == _RestriccionTurnoInclusion.IDInclusion))
                  thisRestriccionTurnos.Inclusiones.Add(_RestriccionTurnoInclusion);
              }
            }

            if (_RestriccionTurnoExclusion?.IDExclusion != null) {
              if (_RestriccionTurnoExclusion?.IDExclusion != 0) {
                if (thisRestriccionTurnos.Exclusiones == null)
                  thisRestriccionTurnos.Exclusiones = new List<RestriccionTurnoExclusion>();

                if (!thisRestriccionTurnos.Exclusiones.Any(p => p.IDExclusion == _RestriccionTurnoExclusion.IDExclusion))
                  thisRestriccionTurnos.Exclusiones.Add(_RestriccionTurnoExclusion);
              }
            }

            return null;
          }, paramsCmd, splitOn: "C,P,ScEmp,ScSede,I"
        );

        // The last rule is never followed by a different IDRegla, so it is stored here. With no
        // rows the list stays empty.
        if (thisRestriccionTurnos != null)
          restriccionesTurnos.Add(thisRestriccionTurnos);

        return restriccionesTurnos;
      }
      catch (Exception ex)
      {
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
        // The new exception is built from the message alone; the original exception is available
        // only in the log entry.
        throw new ExternalException(ex.Message);
      }
    }

    /// <summary>
    /// Each inserted row adds one to CantidadOcupada for that rule and period. No check against
    /// CantPermitida is made here.
    /// </summary>
    public void InsertarRestriccionCita(int idRegla, int idPeriodo, int idCIta)
    {
      try
      {
        string cmdText = @"
INSERT INTO 
	RestriccionCantTurnosCoberturaCitas 
(
	IDRegla, 
	CitaID, 
	IDPeriodo
)
VALUES 
(
	@IDRegla,
	@CitaID,
	@IDPeriodo
)";

        var paramsCmd = new
        {
          CitaID = idCIta,
          IDRegla = idRegla,
          IDPeriodo = idPeriodo,
        };

        _connection.Execute(cmdText, paramsCmd);
      }
      catch (Exception ex)
      {
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
        throw new ExternalException(ex.Message);
      }
    }

    /// <summary>
    /// Filters only by CitaID, so the appointment is removed from the counters of every rule and
    /// period at once. An id with no rows deletes nothing and raises no error.
    /// </summary>
    public void EliminarCitaDeContadorRestricciones(int idCita)
    {
      try
      {
        string cmdText = 
        @"DELETE FROM [dbo].[RestriccionCantTurnosCoberturaCitas] 
	WHERE [CitaID] = @CitaID";

        var paramsCmd = new
        {
          CitaID = idCita,
        };

        _connection.Execute(cmdText, paramsCmd);
      }
      catch (Exception ex)
      {
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("External Error: ", ex);
        throw new ExternalException(ex.Message);
      }
    }
  }
}
