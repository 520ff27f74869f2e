/*
 * Stores key/value pairs attached to a target, which is identified by a target type and a target
 * ID, in the Generic_Keys table with optional DateFrom/DateTo validity. All reads go through
 * HaceGet, which appends a caller-built WHERE clause to one shared select. The target type is
 * stored as the enum's name string. Insert and Update bind from the model's DBTargetType property,
 * which is also the alias the select gives TargetType, so the same property carries the value in
 * both directions.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public class GenericKeyIO : IO
    {
        #region TABLE NAME
        /// <summary>
        /// Spliced into every SQL text in this class rather than sent as a parameter, since SQL
        /// parameters cannot stand for table names.
        /// </summary>
        public static readonly string _tableName = "Generic_Keys";
        #endregion

        public GenericKeyIO(IDbConnection connection, IDbTransaction transaction)
            : base(connection, transaction) { }

        /// <summary>
        /// Busca las GenericKeys que tengan el mismo nombre y valor
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public IEnumerable<GenericKey> Search(string key, string value, DateTime? fecha = null)
        {
            // Search always filters on validity: with no date it uses the current local time, so a
            // key whose DateTo has already passed is not returned.
            if (fecha == null)
            {
                fecha = DateTime.Now;
            }

            // Both bounds are inclusive and a null bound is open, so a key valid from day 1 to day
            // 10 matches on day 10 but not on day 11.
            const string where = "WHERE [Key] = @Key AND [Value] = @Value AND ([DateFrom] IS NULL OR [DateFrom] <= @fecha) AND ([DateTo] IS NULL OR [DateTo] >= @fecha)";
            var param = new { Key = key, Value = value, fecha };

            return HaceGet(where, param);
        }

        public IEnumerable<GenericKey> GetByTarget(GenericKey.GenericKeyTargetType targetType, string targetId, DateTime? fecha = null)
        {
            string where = "WHERE TargetType = @TargetType AND TargetId = @TargetId";
            // Unlike Search, no date here means no validity filter at all, so every key for the
            // target comes back, expired ones included.
            if (fecha != null)
            {
                where += " AND([DateFrom] IS NULL OR[DateFrom] <= @fecha) AND([DateTo] IS NULL OR[DateTo] >= @fecha)";
            }
            var param = new { TargetType = targetType.ToString(), targetId, fecha };

            return HaceGet(where, param);
        }

        public IEnumerable<GenericKey> GetByTargets(GenericKey.GenericKeyTargetType targetType, IEnumerable<string> targetIds, DateTime? fecha = null)
        {
            // Dapper expands @targetIds into one parameter per ID for the IN list.
            string where = "WHERE TargetType = @TargetType AND TargetId IN @targetIds";
            if (fecha != null)
            {
                where += " AND([DateFrom] IS NULL OR[DateFrom] <= @fecha) AND([DateTo] IS NULL OR[DateTo] >= @fecha)";
            }
            var param = new { TargetType = targetType.ToString(), targetIds, fecha };

            return HaceGet(where,param);

        }

        private IEnumerable<GenericKey> HaceGet(string clausulaWhere, object param)
        {
            string select = @"
SELECT [GenericKeyId]
	,[Key]
	,[Value]
	,[TargetType]	DBTargetType
	,[TargetId]
	,[DateFrom]
	,[DateTo]
FROM [dbo].[" + _tableName + "]";
            // The WHERE text is appended as given, so it must begin with WHERE and use only
            // parameters that exist in param.
            var sql = @"
" + select + @"
" + clausulaWhere + @"
";

            return _connection.Query<GenericKey>(sql, param, _transaction);
        }

        public GenericKey Insert(GenericKey genericKey)
        {

            string sql = @"
INSERT INTO [dbo].[" + _tableName + @"]
	([Key]
	,[Value]
	,[TargetType]
	,[TargetId]
	,[DateFrom]
	,[DateTo])
VALUES
	(@Key
	,@Value
	,@DBTargetType
	,@TargetId
	,@DateFrom
	,@DateTo)

SELECT CAST(SCOPE_IDENTITY() AS INT)
";
            // The CAST makes SCOPE_IDENTITY come back as an int. The new ID is written onto the
            // object passed in, which is then returned.
            genericKey.GenericKeyId = _connection.ExecuteScalar<int>(sql, genericKey, _transaction);

            return genericKey;
        }

        public void Update(GenericKey genericKey)
        {
            string sql = @"
UPDATE [dbo].[" + _tableName + @"]
SET [Key] = @Key
	,[Value] = @Value
	,[TargetType] = @DBTargetType
	,[TargetId] = @TargetId
	,[DateFrom] = @DateFrom
	,[DateTo] = @DateTo
 WHERE [GenericKeyId] = @GenericKeyId
";
            _connection.Execute(sql, genericKey, _transaction);
        }

        public void Delete(int genericKeyId)
        {
            string sql = @"
DELETE FROM [dbo].[" + _tableName + @"]
 WHERE [GenericKeyId] = @genericKeyId
";
            _connection.Execute(sql, new { genericKeyId }, _transaction);
        }

        public void Delete(GenericKey genericKey)
        {
            if (genericKey == null)
                throw new ArgumentNullException("genericKey");

            string sql = @"
DELETE FROM [dbo].[" + _tableName + @"]
 WHERE [GenericKeyId] = @GenericKeyId
";
            _connection.Execute(sql, new { genericKey.GenericKeyId }, _transaction);
        }

        public void Delete(IEnumerable<int> genericKeyIds)
        {
            string sql = @"
DELETE FROM [dbo].[" + _tableName + @"]
 WHERE [GenericKeyId] IN @genericKeyIds
";
            _connection.Execute(sql, new { genericKeyIds }, _transaction);

        }

        public void DeleteByTarget(GenericKey.GenericKeyTargetType targetType, string targetId)
        {
            // Removes every key for the target whatever its dates; the target type is matched by
            // its enum name, the same form in which it was stored.
            string sql = @"
DELETE FROM [dbo].[" + _tableName + @"]
 WHERE [TargetType] = @targetType AND [TargetId] = @targetId
";
            _connection.Execute(sql, new { targetType = targetType.ToString(), targetId }, _transaction);
        }
    }
}
