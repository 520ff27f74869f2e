/*
 * Looks up rows of the specialty homologation table, and the specialty codes still in force for a
 * professional, through DapperIO on one connection given to the constructor. Get narrows a shared
 * SELECT by having HaceSearch append a WHERE clause. Failures are logged and rethrown as
 * ExternalException.
 */
using Dapper;
using Zenmevo.Webfeel.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using log4net;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    internal class EspecialidadSGHIO
    {

		/// <summary>
		/// Connection to a database configuration
		/// </summary>
		private readonly IDbConnection Connection;

		/// <summary>
		/// EspecialidadSGHIO constructor
		/// </summary>
		/// <param name="connection">provided connection</param>
		public EspecialidadSGHIO(IDbConnection connection)
		{
			Connection = connection;
		}

		public EspecialidadSGH Get(int externalID)
		{
			string clausulaWhere = "where [especialidad] = @externalID";
			var pars = new { externalID = externalID };
			// DISTINCT works over all three columns, so one especialidad mapped to several
			// homologated values yields several rows. FirstOrDefault then returns one of them,
			// with no ORDER BY deciding which, or the default when nothing matches.
			return HaceSearch(clausulaWhere, pars).FirstOrDefault();
		}

		private IEnumerable<EspecialidadSGH> HaceSearch(string clausulaWhere, object pars)
		{
			try
			{
				string sqlSelectAllEspecialidads =
@"
SELECT DISTINCT
    [especialidad],  -- especialidad del SGH
    [especialidad_homo], -- especialidad de la obra_social
    [espe_descri_homo] -- texto de la obra social
FROM [dbo].[trans_conex_especialidad_homologada]
";
				// The base text ends with a newline, so the clause is appended directly. Callers
				// must include the leading WHERE keyword and pass values only through pars.
				sqlSelectAllEspecialidads += clausulaWhere;
				return DapperIO.Query<EspecialidadSGH>(Connection, sqlSelectAllEspecialidads, pars).ToList();
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}

		public IEnumerable<int> GetEspecialidadesDisponiblesByProfesional(string matricula)
		{
			try
			{
				// fecha_vigencia is compared with the server's current date and time, so a
				// vigencia stored as today at 00:00 already fails the test once the day has begun.
				string sql = @"
Select [codigo_especialidad]
  From [dbo].[especialidades_medicos]
 Where matricula = @matricula
   And fecha_vigencia >= getDate()
";
				return DapperIO.Query<int>(Connection, sql, new { matricula = matricula});
			}
			catch (Exception exception)
			{
				LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("External Error: ", exception);
				throw new ExternalException(exception.Message);
			}
		}


	}
}
