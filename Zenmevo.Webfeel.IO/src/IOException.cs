/*
 * Wraps a database exception and sorts SQL Server error numbers into a few categories, so callers
 * can branch on Type instead of on provider error codes.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace Zenmevo.Webfeel.IO
{
    public class IOException : Exception
    {
        /// <summary>
        /// Remains UNKNOWN after the parameterless constructor, for any exception that is not a
        /// SqlException, and for any error number not listed in the switch.
        /// </summary>
        public IOExceptionType Type = IOExceptionType.UNKNOWN;

        public IOException() : base() { }

        public DbException DbException
        {
            get;
            set;
        }

        public IOException(DbException exception) : base()
        {
            DbException = exception;
            if (exception is SqlException)
            {
                SqlException sqlException = (SqlException)exception;

                // Only the error number is checked: a duplicate key that raises 2627 or 2601
                // yields PK, and a command timeout reported as -2 yields TIMEOUT.
                switch (sqlException.Number)
                {
                    case 547: // error de FK 
                        Type = IOExceptionType.FK;
                        break;
                    case 2627: // error de indice unico index constraint
                    case 2601: // error de indice unico key row
                        Type = IOExceptionType.PK;
                        break;
                    case -2: // hubo un timeout en el command
                        Type = IOExceptionType.TIMEOUT;
                        break;
                    case 53: // general network error
                    case 11: // problemas de red
                        Type = IOExceptionType.CONNECTION;
                        break;
                    default:
                        break;
                }

            }
            else
            {
                Type = IOExceptionType.UNKNOWN;
            }
        }

        public enum IOExceptionType
        {
            UNKNOWN = 0,
            PK = 1,
            FK = 2,
            CONNECTION = 3,
            TIMEOUT = 4
        }
    }
}
