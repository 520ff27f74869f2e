/*
 * Reads, inserts and updates rows of the TURNOS_TASY table through the connection and optional
 * transaction that the base IO class holds, mapping each row to TurnoMigracion. The read methods
 * build their SQL by appending optional filters and return materialized lists. Insert writes the
 * row and takes back its new identity in the same batch. Update rewrites every column of the row
 * whose Id matches. Both writes change the object passed in, or leave it as it is, and hand that
 * same instance back.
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
    public class TurnoMigracionIO : IO
    {
        public TurnoMigracionIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) { }

        /// <summary>
        /// With migrated null no WHERE clause is added, so every row comes back. The Migrated
        /// parameter is still sent but the SQL does not reference it.
        /// </summary>
        public async Task<List<TurnoMigracion>> GetAll(int? migrated = null)
        {
            string sql = "SELECT * FROM TURNOS_TASY";
            if (migrated != null)
            {
                sql += " WHERE Migrated = @Migrated";
            }

            return (await DapperIO.QueryAsync<TurnoMigracion>(_connection, sql, new { Migrated = migrated }, _transaction).ConfigureAwait(continueOnCapturedContext: false)).ToList();
        }

        public async Task<List<TurnoMigracion>> GetAll(DateTime fechaDesde, DateTime fechaHasta, int? migrated = null)
        {
            // Both sides are cut to whole days, so the range includes both end days in full. A
            // range from day X 15:30 to day Y 08:00 matches any TurnoDate on days X through Y,
            // whatever its time.
            string sql = "SELECT * FROM TURNOS_TASY WHERE CONVERT(DATE, TurnoDate) >= @FechaDesde AND CONVERT(DATE, TurnoDate) <= @FechaHasta";
            if (migrated != null)
            {
                // Appended with AND because the base query already has a WHERE clause.
                sql += " AND Migrated = @Migrated";
            }

            return (await DapperIO.QueryAsync<TurnoMigracion>(_connection, sql, new { Migrated = migrated, FechaDesde = fechaDesde.Date, FechaHasta = fechaHasta.Date }, _transaction).ConfigureAwait(continueOnCapturedContext: false)).ToList();
        }

        public async Task<List<TurnoMigracion>> Search(int sequence, int naturalPersonCode, int turnoId)
        {
            // Exact match on all three keys. The result is a list because nothing here limits it
            // to one row.
            string sql = "SELECT * FROM TURNOS_TASY WHERE Sequence = @Sequence AND NaturalPersonCode = @NaturalPersonCode AND TurnoID = @TurnoID";

            return (await DapperIO.QueryAsync<TurnoMigracion>(_connection, sql, new { Sequence = sequence, NaturalPersonCode = naturalPersonCode, TurnoID = turnoId }, _transaction).ConfigureAwait(continueOnCapturedContext: false)).ToList();
        }

        public async Task<List<TurnoMigracion>> Search(int turnoId)
        {
            string sql = "SELECT * FROM TURNOS_TASY WHERE TurnoID = @TurnoID";

            return (await DapperIO.QueryAsync<TurnoMigracion>(_connection, sql, new { TurnoID = turnoId },_transaction).ConfigureAwait(continueOnCapturedContext: false)).ToList();
        }

        public TurnoMigracion Insert(TurnoMigracion turnoMigracion)
        {
            // The INSERT and the trailing SELECT run as one batch, so scope_identity() returns the
            // identity generated by this insert.
            string sql = @"
                            INSERT INTO [dbo].[TURNOS_TASY]
                                        ([Sequence]
                                       ,[TurnoID]
                                       ,[SpecialtyCode]
                                       ,[NaturalPersonCode]
                                       ,[EstablishmentCode]
                                       ,[InsuranceCode]
                                       ,[ReasonException]
                                       ,[Migrated]
                                       ,[Date]
                                       ,[TurnoDate]
                                       ,[TurnoInfo]
                                       ,[Federacion]
                                       ,[Tipo])
                                    VALUES
                                         (@Sequence
                                        ,@TurnoID
                                        ,@SpecialtyCode
                                        ,@NaturalPersonCode
                                        ,@EstablishmentCode
                                        ,@InsuranceCode
                                        ,@ReasonException
                                        ,@Migrated
                                        ,@Date
                                        ,@TurnoDate
                                        ,@TurnoInfo
                                        ,@Federacion
                                        ,@Tipo)

                            SELECT CAST(scope_identity() AS INT)
                            ";

            // Single() throws unless the batch yields exactly one value. The new Id is written
            // onto the caller's object, which is then returned.
            turnoMigracion.Id = DapperIO.Query<int>(_connection, sql, turnoMigracion, _transaction, true).Single();
            return turnoMigracion;
        }

        public TurnoMigracion Update(TurnoMigracion turnoMigracion)
        {
            // Every column is overwritten from the object, so any property left unset replaces the
            // stored value. The row is chosen only by Id.
            string sql = @"UPDATE [dbo].[TURNOS_TASY]
                                SET    [Sequence] = @Sequence
                                       ,[TurnoID] = @TurnoID
                                       ,[SpecialtyCode] = @SpecialtyCode
                                       ,[NaturalPersonCode] = @NaturalPersonCode
                                       ,[EstablishmentCode] = @EstablishmentCode
                                       ,[InsuranceCode] = @InsuranceCode
                                       ,[ReasonException] = @ReasonException
                                       ,[Migrated] = @Migrated
                                       ,[Date] = @Date
                                       ,[TurnoDate] = @TurnoDate
                                       ,[TurnoInfo] = @TurnoInfo
                                       ,[Federacion] = @Federacion
                                       ,[Tipo] = @Tipo
                                    WHERE
                                         [Id] = @Id
                            ";

            // The affected-row count is discarded, so an Id that matches no row gives the same
            // return as a successful update.
            DapperIO.Execute(_connection, sql, turnoMigracion, _transaction);
            return turnoMigracion;
        }
    }
}
