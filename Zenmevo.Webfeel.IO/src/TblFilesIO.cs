/*
 * Stores, replaces and reads rows in tblFiles, binding the Files properties FileName, ContentType
 * and BinaryData to the Name, ContentType and Data columns.
 */
using Zenmevo.Webfeel.Models;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public class TblFilesIO : IO
    {
        public TblFilesIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) {}

        public int InsertFile(Files file)
        {
            string query = @"
INSERT INTO tblFiles (Name, ContentType, Data) VALUES (@FileName, @ContentType, @BinaryData)

Select cast(scope_identity() as int);
";
            // SCOPE_IDENTITY returns the id created by this INSERT in the same batch, cast to int
            // so ExecuteScalar<int> can return it.
            return DapperIO.ExecuteScalar<int>(_connection, query, file, _transaction);
        }

        public void UpdateFile(Files file)
        {
            string query = @"
UPDATE tblFiles SET Name = @FileName, ContentType = @ContentType, Data = @BinaryData
WHERE id = @ID
";
            DapperIO.Execute(_connection, query, file, _transaction);
        }

        public Files GetFileData(int dbid)
        {
            string query = @"
SELECT 
	Name as FileName,
	ContentType as ContentType,
	Data as BinaryData
FROM 
	tblFiles
WHERE
	id = @dbid
";
            // The SELECT aliases the columns back to Files property names. id is not selected, so
            // it is not set on the returned object.
            return DapperIO.QuerySingle<Files>(
                        _connection,
                        query,
                        new { dbId = dbid},
                        _transaction
                    );
        }
    }
}
