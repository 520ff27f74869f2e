/*
 * Reads and writes application users stored in USUARIOS, joined to their EntityRole row for role
 * 998, whose ConsolidatedXML holds profile data, and to their Person row. Every read method passes
 * a WHERE fragment and parameters to HaceGet, which appends the fragment to one shared SELECT.
 * Insert and InsertAsync add the user row and its EntityRole row in one batch and return the
 * user's identity. UpdateAsync rewrites both rows, matched by EntityID. GetUserByToken escapes
 * LIKE wildcards before searching the XML for an activation token.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class UsuarioIO : PersonRoleIO<Usuario>
    {
        public UsuarioIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        /// <summary>
        /// With Alias null the filter stays empty and every user is returned.
        /// </summary>
        public IEnumerable<Usuario> Get(string Alias = null)
        {
            string filter = "";
            if (Alias != null)
                filter += " WHERE ID_Usuario = @Alias";

            return HaceGet(filter, new { Alias });
        }

        public IEnumerable<Usuario> GetByAliasOrMail(string AliasOrMail)
        {
            string filter = "";
            // Matches an exact alias or any occurrence of the text anywhere in ConsolidatedXML,
            // not only inside an email element. With null every user is returned.
            if (AliasOrMail != null)
                filter += @" 
WHERE 
	u.[ID_Usuario] = @AliasOrMail
OR
	er.[ConsolidatedXML] LIKE '%' + @AliasOrMail + '%'";

            return HaceGet(filter, new { AliasOrMail });
        }

        /// <summary>
        /// Returns null when no role row has that id.
        /// </summary>
        public Usuario GetByERID(int EntRoleID)
        {
            string filter = " WHERE er.EntRoleID = @EntRoleID";

            return HaceGet(filter, new { EntRoleID }).FirstOrDefault();
        }

        public IEnumerable<Usuario> GetByEntityID(string entityID)
        {
            string filter = " WHERE u.EntityID = @entityID";
            return HaceGet(filter, new { entityID });
        }

        public IEnumerable<Usuario> GetByEmail(string email)
        {
            // Requires an Email element whose text equals the argument exactly. TRY_CAST yields
            // NULL for XML that is not valid, so such rows never match.
            string filter = @"
				WHERE TRY_CAST(er.ConsolidatedXML AS XML)
				.exist('//Email[text() = sql:variable(""@email"")]') = 1";
            return HaceGet(filter, new { email });
        }


        public IEnumerable<Usuario> GetByRoleIdAndEmail(int RoleId, string email)
        {
            // The role 998 row must be current, meaning dateTo is null or in the future. The same
            // entity must also hold a current EntityRole row for RoleId.
            string filter = @"
				WHERE TRY_CAST(er.ConsolidatedXML AS XML)
						.exist('//Email[text() = sql:variable(""@email"")]') = 1
				  AND (er.dateTo IS NULL OR er.dateTo > GETDATE())             
				  AND EXISTS (
						SELECT 1
						FROM EntityRole erPro
						WHERE erPro.EntityId = u.EntityId
						  AND erPro.RoleId   = @RoleId                         
						  AND (erPro.dateTo IS NULL OR erPro.dateTo > GETDATE())
				  )";

            return HaceGet(filter, new { RoleId, email });
        }

        public IEnumerable<Usuario> GetByRoleIdAndAlias(int RoleId, string alias)
        {
            string filter = @"
				WHERE u.[ID_Usuario] = @alias             
				  AND EXISTS (
						SELECT 1
						FROM EntityRole erPro
						WHERE erPro.EntityId = u.EntityId
						  AND erPro.RoleId   = @RoleId                         
						  AND (erPro.dateTo IS NULL OR erPro.dateTo > GETDATE())
				  )";

            return HaceGet(filter, new { RoleId, alias });
        }


        /// <summary>
        /// clausulaWhere is appended verbatim, so it must start with WHERE or be empty. It may
        /// refer to the aliases u, er and P. Because EntityRole and Person are left joined, users
        /// without those rows still appear with null columns, and a user with several matching rows
        /// appears once per row.
        /// </summary>
        private IEnumerable<Usuario> HaceGet(string clausulaWhere, object parametros)
        {
            string sql = @"
SELECT u.[ID_USUARIO_IDENTITY_NUM]	UsuarioID
	,u.[ID_Usuario]					Alias
	,u.[Nombre]
	,u.[Accesos]
	,u.[Fechaact]
	,u.[Movim]
	,u.[Usuario]
	,u.[ID_ESTADO_REGISTRO]
	,u.[EntityID]
	,er.EntRoleId
	,er.[ConsolidatedXML]
	,er.[dateTo]
	,P.Names
	,P.SurNames
	,CASE WHEN ISDATE(P.DOB) = 1 THEN CAST(P.DOB AS DATETIME) ELSE CAST('1800-01-01T00:00:00' AS DATETIME) END		DOB
	,P.DOD
	,P.Sex							Sexo

from [dbo].[USUARIOS] u
Left Join EntityRole er on u.EntityId = er.EntityId 
    And er.RoleId = 998
left join Person P on u.EntityID = P.EntityID
" + clausulaWhere;

            return DapperIO.Query<Usuario>(_connection, sql, parametros, _transaction, true);
        }




        public IEnumerable<Usuario> Search(string Alias = null)
        {
            // A null Alias makes the pattern NULL, so nothing matches. Any % or _ inside Alias
            // acts as a wildcard.
            string sql = " WHERE ID_Usuario LIKE '%' + @Alias + '%'";

            return HaceGet(sql, new { Alias });
        }

        /// <summary>
        /// Both inserts run in one batch; the returned identity is SCOPE_IDENTITY taken right after
        /// the USUARIOS insert, so UsuarioID takes that row's identity value. New users always start
        /// with state 'A'.
        /// </summary>
        public Usuario Insert(Usuario usuario)
        {
            // RoleID is taken from the object, while HaceGet only joins role 998. A user inserted
            // with another RoleID therefore reads back with null role columns.
            if (usuario == null)
                throw new ArgumentNullException(nameof(usuario));

            string sql = @"
INSERT INTO USUARIOS
           ([ID_Usuario]
           ,[Nombre]
           --,[Clave]
           --,[Accesos]
           ,[Fechaact]
           --,[Movim]
           --,[Usuario]
           ,[ID_ESTADO_REGISTRO]
           ,[EntityID])
     VALUES (@Alias,@FullName,GETDATE(),'A',@EntityID)

DECLARE @NewUserId INT = CAST(scope_identity() AS INT)

INSERT INTO [dbo].[EntityRole]
           ([EntityID]
           ,[RoleID]
           ,[ConsolidatedXML]
           ,[Order]
           ,[dateFrom]
           ,[dateTo])
     VALUES
          (@EntityID
           ,@RoleID
           ,@ConsolidatedXML
           ,@Order
           ,@dateFrom
           ,@dateTo)

SELECT @NewUserId
";

            // The object must expose Alias, FullName, EntityID, RoleID, ConsolidatedXML, Order,
            // dateFrom and dateTo, which the batch reads as parameters.
            usuario.UsuarioID = DapperIO.ExecuteScalar<int>(_connection, sql, usuario, _transaction);
            return usuario;
        }


        /// <summary>
        /// Runs the same batch as Insert and sets UsuarioID the same way, without blocking.
        /// </summary>
        public async Task<Usuario> InsertAsync(Usuario usuario)
        {
            if (usuario == null)
                throw new ArgumentNullException(nameof(usuario));

            string sql = @"
INSERT INTO USUARIOS
           ([ID_Usuario]
           ,[Nombre]
           --,[Clave]
           --,[Accesos]
           ,[Fechaact]
           --,[Movim]
           --,[Usuario]
           ,[ID_ESTADO_REGISTRO]
           ,[EntityID])
     VALUES (@Alias,@FullName,GETDATE(),'A',@EntityID)

DECLARE @NewUserId INT = CAST(scope_identity() AS INT)

INSERT INTO [dbo].[EntityRole]
           ([EntityID]
           ,[RoleID]
           ,[ConsolidatedXML]
           ,[Order]
           ,[dateFrom]
           ,[dateTo])
     VALUES
          (@EntityID
           ,@RoleID
           ,@ConsolidatedXML
           ,@Order
           ,@dateFrom
           ,@dateTo)

SELECT @NewUserId
";

            usuario.UsuarioID = await DapperIO.ExecuteScalarAsync<int>(_connection, sql, usuario, _transaction).ConfigureAwait(continueOnCapturedContext: false);
            return usuario;
        }

        public async Task UpdateAsync(Usuario usuario)
        {
            if (usuario == null)
                throw new ArgumentNullException(nameof(usuario));

            // Only the role 998 row is rewritten, and every USUARIOS row with this EntityID gets
            // the new alias, name and Fechaact timestamp.
            string sql = @"
UPDATE 
	EntityRole
SET 
	ConsolidatedXML = @ConsolidatedXML,
	dateFrom = @dateFrom,
	dateTo = @dateTo
WHERE
    EntityRole.EntityID = @EntityID 
AND 
	EntityRole.RoleID = 998

UPDATE
	USUARIOS
SET
	ID_Usuario = @Alias,
	Nombre = @FullName,
	Fechaact = GETDATE()
WHERE
	EntityID = @EntityID
";

            await _connection.ExecuteAsync(sql, usuario, _transaction).ConfigureAwait(continueOnCapturedContext: false);
        }

        public Usuario GetUserByToken(string token)
        {
            if (token == null)
                throw new ArgumentNullException(nameof(token));

            // The token must sit exactly between the ActivationToken tags. A partial token does
            // not match.
            string filter = @"
WHERE 
	ConsolidatedXML LIKE '%<ActivationToken>' + @token + '</ActivationToken>%' ";

            // "[" is escaped first so the brackets added by the later replacements are not escaped
            // again. For example "a_b%" becomes "a[_]b[%]", which LIKE reads as literal
            // characters.
            var parametros = (object)new { token = token.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") };
            return HaceGet(filter, parametros).FirstOrDefault();
        }
    }
}
