/*
 * Finds and maintains web user accounts kept as EntityRole rows, whose searchable fields (Email,
 * Alias, Clave, ActivationToken) are tags inside ConsolidatedXML. Each lookup passes a WHERE
 * fragment and its parameters to HaceGetUsuario, which adds a role filter for active accounts
 * (RoleID 1998), or for both active and not yet activated ones (1999). Inserts pick the role from
 * the Activo flag, and ActivaUsuario moves an account from 1999 to 1998 once its token is found.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class UsuarioWebIO : IO
    {
        public UsuarioWebIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        public List<UsuarioWeb> GetByEntityID(string EntityID, bool incluirInactivos = false)
        {
            string whereCondition = @"EntityID = @EntityID";
            var parametros = new
            {
                EntityID = EntityID
            };

            return HaceGetUsuario(whereCondition, parametros, incluirInactivos);
        }

        public List<UsuarioWeb> GetByEntRoleID(int EntRoleID, bool incluirInactivos = false)
        {
            string whereCondition = @"EntRoleID = @EntRoleID";
            var parametros = new
            {
                EntRoleID = EntRoleID
            };

            return HaceGetUsuario(whereCondition, parametros, incluirInactivos);
        }

        public IEnumerable<UsuarioWeb> GetAll(bool incluirInactivos = false)
        {
            return HaceGetUsuario(null, null, incluirInactivos);
        }

        public List<UsuarioWeb> GetUsuarioByMail(string email, bool incluirInactivos = false)
        {
            string whereCondition = "ConsolidatedXML like '%<Email>' + @email + '</Email>%'";
            var parametros = new
            {
                email = EscapeLike(email)
            };
            return HaceGetUsuario(whereCondition, parametros, incluirInactivos);
        }

        public List<UsuarioWeb> GetUsuarioByRoleIdAndMail(int roleId, string email, bool incluirInactivos = false)
        {
            // Also requires the same EntityID to own another EntityRole row with roleId; the
            // subquery refers to the EntityRole table of HaceGetUsuario's outer query.
            string whereCondition = "ConsolidatedXML like '%<Email>' + @email + '</Email>%' AND EXISTS (SELECT 1 FROM EntityRole erRol WHERE erRol.EntityID = EntityRole.EntityID AND erRol.RoleID = @roleId)";
            var parametros = new
            {
                roleId = roleId,
                email = EscapeLike(email)
            };
            return HaceGetUsuario(whereCondition, parametros, incluirInactivos);
        }

        public List<UsuarioWeb> GetUsuarioByAliasOMail(string dato, bool incluirInactivos = false)
        {
            // The one value is compared against both tags, so a single login field can hold either
            // an alias or an email.
            string whereCondition = "(ConsolidatedXML like '%<Email>' + @dato + '</Email>%' OR ConsolidatedXML like '%<Alias>' + @dato + '</Alias>%')";
            var parametros = new
            {
                dato = EscapeLike(dato)
            };
            return HaceGetUsuario(whereCondition, parametros, incluirInactivos);
        }

        /// <summary>
        /// With clave null only the alias is checked; otherwise both tags must match within the
        /// same row's XML.
        /// </summary>
        public List<UsuarioWeb> GetUsuario(string alias, string clave = null, bool incluirInactivos = false)
        {
            string whereCondition = "ConsolidatedXML like '%<Alias>' + @alias + '</Alias>%'";
            if (clave != null)
            {
                whereCondition = $"{whereCondition} AND ConsolidatedXML like '%<Clave>' + @clave + '</Clave>%'";
            }

            var parametros = new
            {
                alias = EscapeLike(alias),
                clave = EscapeLike(clave)
            };
            return HaceGetUsuario(whereCondition, parametros, incluirInactivos);
        }

        /// <summary>
        /// Puts LIKE wildcards in brackets so they match only themselves: "a_b%" becomes
        /// "a[_]b[%]". '[' is replaced first so the brackets added afterwards are not escaped
        /// again; null is returned as null.
        /// </summary>
        private static string EscapeLike(string value)
        {
            return value?.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }

        /// <summary>
        /// The caller's condition is joined with AND after the role filter, and a null condition
        /// becomes 1=1, which is how GetAll returns every user of the chosen roles. OPTION
        /// (RECOMPILE) makes SQL Server build a fresh plan on each run using the actual parameter
        /// values.
        /// </summary>
        private List<UsuarioWeb> HaceGetUsuario(string whereCondition, object parametros, bool incluirInactivos)
        {
            string sql = $"select * from EntityRole WHERE RoleID {(incluirInactivos ? "IN (1998, 1999)" : "= 1998")} AND {(whereCondition == null ? " 1=1 " : whereCondition)} OPTION (RECOMPILE)";
            return DapperIO.Query<UsuarioWeb>(_connection, sql, parametros, _transaction, true).ToList();
        }

        public void Insert(UsuarioWeb usuarioWeb)
        {
            if (usuarioWeb == null)
            {
                throw new ArgumentNullException("usuarioWeb");
            }

            const string SQL_INSERT_USER =
                @"
INSERT INTO [dbo].[EntityRole]
		    ([EntityID]
		    ,[RoleID]
		    ,[ConsolidatedXML]
		    ,[dateFrom]
		    ,[dateTo])
		VALUES
		    (@EntityID
		    ,@RoleID
		    ,@ConsolidatedXML
		    ,@DateFrom
		    ,@DateTo)

SELECT CAST(scope_identity() AS INT)
";

            // The new EntRoleID is written back onto the object passed in rather than returned.
            int id = DapperIO.ExecuteScalar<int>(_connection, SQL_INSERT_USER, 
                new
                {
                    EntityID = usuarioWeb.EntityID,
                    RoleID = usuarioWeb.Activo ? (int)Enums.Roles.UsuarioWeb : (int)Enums.Roles.UsuarioWebNoActivado,
                    ConsolidatedXML = usuarioWeb.ConsolidatedXml,
                    DateFrom = usuarioWeb.DateFrom,
                    DateTo = usuarioWeb.DateTo
                },
                _transaction);

            usuarioWeb.EntRoleID = id;
        }

        /// <summary>
        /// Runs the same insert as Insert, but awaits it without capturing the synchronization
        /// context and also returns the object with EntRoleID set.
        /// </summary>
        public async Task<UsuarioWeb> InsertAsync(UsuarioWeb usuarioWeb)
        {
            if (usuarioWeb == null)
            {
                throw new ArgumentNullException("usuarioWeb");
            }

            const string SQL_INSERT_USER =
                @"
INSERT INTO [dbo].[EntityRole]
		    ([EntityID]
		    ,[RoleID]
		    ,[ConsolidatedXML]
		    ,[dateFrom]
		    ,[dateTo])
		VALUES
		    (@EntityID
		    ,@RoleID
		    ,@ConsolidatedXML
		    ,@DateFrom
		    ,@DateTo)

SELECT CAST(scope_identity() AS INT)
";

            int id = await DapperIO.ExecuteScalarAsync<int>(_connection, SQL_INSERT_USER,
                new
                {
                    EntityID = usuarioWeb.EntityID,
                    RoleID = usuarioWeb.Activo ? (int)Enums.Roles.UsuarioWeb : (int)Enums.Roles.UsuarioWebNoActivado,
                    ConsolidatedXML = usuarioWeb.ConsolidatedXml,
                    DateFrom = usuarioWeb.DateFrom,
                    DateTo = usuarioWeb.DateTo
                },
                _transaction)
                .ConfigureAwait(false);

            usuarioWeb.EntRoleID = id;
            return usuarioWeb;
        }

        /// <summary>
        /// Updates by EntRoleID and leaves RoleID as it is, so this method does not activate or
        /// deactivate an account.
        /// </summary>
        public async Task UpdateAsync(UsuarioWeb usuarioWeb)
        {
            if (usuarioWeb == null)
            {
                throw new ArgumentNullException("usuarioWeb");
            }

            const string SQL =
                @"
UPDATE      
	EntityRole
SET         
	EntityID = @EntityID,
	ConsolidatedXML = @ConsolidatedXML,
	dateFrom = @DateFrom,
	dateTo = @DateTo
WHERE       
	EntRoleID = @EntRoleID
		";

            await _connection.ExecuteAsync(SQL
                ,new
                {
                    EntityID = usuarioWeb.EntityID,
                    EntRoleID = usuarioWeb.EntRoleID,
                    ConsolidatedXML = usuarioWeb.ConsolidatedXml,
                    DateFrom = usuarioWeb.DateFrom,
                    DateTo = usuarioWeb.DateTo
                }, 
                _transaction)
                .ConfigureAwait(false);
        }

        public async Task ActivaUsuario(String token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            // Searches only not yet activated (1999) rows; QuerySingleOrDefault throws if more
            // than one such row holds the token.
            string sql = $"SELECT EntityID FROM EntityRole WHERE RoleID = 1999 AND ConsolidatedXML LIKE '%<ActivationToken>' + @token + '</ActivationToken>%' ";
            string usuarioEntityID = await _connection.QuerySingleOrDefaultAsync<string>(sql, new { token = EscapeLike(token) },_transaction).ConfigureAwait(false);

            // A token that matches nothing ends here with a BusinessException, and no row is
            // updated.
            if (string.IsNullOrWhiteSpace(usuarioEntityID))
            {
                throw new BusinessException(Zenmevo.Webfeel.IO.ErroresInternos.ErrorBuscandoUsuario);
            }

            // Switches every 1999 row of the found EntityID to 1998, not only the row that held
            // the token.
            sql = "UPDATE EntityRole SET RoleID = 1998 WHERE EntityID = @usuarioEntityID AND RoleID = 1999";
            await _connection.ExecuteAsync(sql, new { usuarioEntityID }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Searches only active (1998) rows because incluirInactivos is false, so the token of an
        /// account that is not yet activated returns null, as does a token that matches nothing.
        /// </summary>
        public UsuarioWeb GetUserByToken(string token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            string whereCondicion = "ConsolidatedXML LIKE '%<ActivationToken>' + @token + '</ActivationToken>%' ";
            var parametros = new
            {
                token = EscapeLike(token)
            };
            return HaceGetUsuario(whereCondicion, parametros, false).FirstOrDefault();
        }
    }
}
