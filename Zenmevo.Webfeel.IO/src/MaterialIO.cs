/*
 * Creates a new material. It makes its own key, writes an Entity row and then a Material row with
 * that key in one command, and returns a Material holding only the key.
 */
using Zenmevo.Webfeel.Models;
using System;
using System.Data;
using System.Globalization;

namespace Zenmevo.Webfeel.IO
{
    public class MaterialIO : IO
    {
        public MaterialIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Insert Material. EntityID es la llave y se genera aquí con un Guid
        /// </summary>
        public Material Insert(string User = null)
        {
            var sql = @"
INSERT INTO [dbo].[Entity]
           ([EntityID] ,[CreationDate] ,[CreatedBy] ,[ConsolidatedXML])
     VALUES
           (@EntityID, GETDATE(), @User, NULL)

INSERT INTO 
	[dbo].[Material]
		(
			[EntityID]
		)
VALUES
	(
		@EntityID
	)
";
            // The key is a new Guid in upper case, cased with the invariant culture so it does not
            // change with the current locale.
            var _material = new Material
            {
                EntityID = Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture)
            };

            // A null User is passed through and stored as CreatedBy. CreationDate is taken from
            // the server clock by GETDATE().
            DapperIO.Execute(_connection, sql, new { EntityID = _material.EntityID, User }, _transaction);

            return _material;
        }
    }
}
