/*
 * Stores and reads medicament rows in the [Medicament] table and links them to acts through the
 * [ActMedicamentList] table, running every statement through Dapper on the connection and optional
 * transaction kept by the base class. Insert writes a row, InsertActMedicament links an entity to
 * an act, and DeleteActMedicament removes an act's links. The readers select one shared column
 * list, filtered by entity, patient or act. Two of them add fields from the alfabeta database's
 * manual_farm table. Every call passes _transaction, so all of them share the caller's unit of
 * work when one is given.
 */
using System;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Data;
using Dapper;
using System.Threading.Tasks;
using System.Linq;

namespace Zenmevo.Webfeel.IO
{
	public class MedicamentIO : IO
	{
		/// <summary>
		/// Hands the connection and optional transaction to the base class; with a null transaction
		/// each statement runs on its own.
		/// </summary>
		public MedicamentIO (IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
		{

		}

        public async Task<Medicament> Insert (Medicament medicament)
        {
            // Rejects a null argument before any SQL is built, so no round trip happens.
            if (medicament == null)
            {
                throw new ArgumentNullException ("medicament");
            }

            // Dapper binds each @Name to the medicament property of the same name. FromDate is cut
            // to its first 10 characters in SQL, so "25/03/2021 10:15" is stored as "25/03/2021",
            // while ToDate is stored unchanged.
            var sql = @"
INSERT INTO 
	[dbo].[Medicament]
		(
			[EntityID]
           ,[Quantity]
           ,[Units]
           ,[Route]
           ,[Observation]
           ,[ActIDInit]
           ,[ActIDEnd]
           ,[EntRoleID]
           ,[FromDate]
           ,[ToDate]
           ,[CE_ClassCode]
           ,[CE_CodeValue]
           ,[ExtCode_ClassCode]
           ,[ExtCode_CodeValue]
           ,[State]
           ,[Duration]
           ,[Adherence]
           ,[CauseNoAdherence]
           ,[RouteID]
           ,[Indicaciones_ClassCode]
           ,[Indicaciones_CodeValue]
           ,[Indicaciones_CodeD]
           ,[RecetarCantidad]
           ,[RecetarEnvase]
           ,[PrincipioAct_Code]
           ,[PrincipioAct_Descr]
           ,[AccFarmacologica]
		)
VALUES
		(
			@EntityID
           ,@Quantity
           ,@Units
           ,@Route
           ,@Observation
           ,@ActIDInit
           ,@ActIDEnd
           ,@EntRoleID
           ,SUBSTRING(@FromDate, 1, 10)
           ,@ToDate
           ,@CE_ClassCode
           ,@CE_CodeValue
           ,@ExtCode_ClassCode
           ,@ExtCode_CodeValue
           ,@State
           ,@Duration
           ,@Adherence
           ,@CauseNoAdherence
           ,@RouteID
           ,@Indicaciones_ClassCode
           ,@Indicaciones_CodeValue
           ,@Indicaciones_CodeD
           ,@RecetarCantidad
           ,@RecetarEnvase
           ,@PrincipioAct_Code
           ,@PrincipioAct_Descr
           ,@AccFarmacologica
		)
";

            await _connection.ExecuteAsync(sql, medicament, _transaction).ConfigureAwait(false);

            // Returns the caller's own instance; nothing is read back from the database after the
            // insert.
            return medicament;
        }

        public IEnumerable<Medicament> GetMany(IEnumerable<string> EntityIDs)
        {
            // Dapper expands IN @EntityIDs into one parameter per element. The LEFT JOIN keeps
            // medicaments with no catalogue match, leaving the MF columns null. Both codes are
            // compared as int, so a value of "007" matches "7".
            string sql = @"
SELECT 
	M.[EntityID]
    ,M.[Quantity]
    ,M.[Units]
    ,M.[Route]
    ,M.[Observation]
    ,M.[ActIDInit]
    ,M.[ActIDEnd]
    ,M.[EntRoleID]
    ,M.[FromDate]
    ,M.[ToDate]
    ,M.[CE_ClassCode]
    ,M.[CE_CodeValue]
    ,M.[ExtCode_ClassCode]
    ,M.[ExtCode_CodeValue]
    ,M.[State]
    ,M.[Duration]
    ,M.[Adherence]
    ,M.[CauseNoAdherence]
    ,M.[RouteID]
    ,M.[Indicaciones_ClassCode]
    ,M.[Indicaciones_CodeValue]
    ,M.[Indicaciones_CodeD]
    ,M.[RecetarCantidad]
    ,M.[RecetarEnvase]
    ,M.[PrincipioAct_Code]
    ,M.[PrincipioAct_Descr]
    ,M.[AccFarmacologica]
    ,MF.[CD_MONODROGA]
    ,MF.[COD_LABORATORIO]
	,MF.[COD_BARRA]
    ,MF.[COD_ITEM]
	,MF.[TROQUEL]
FROM 
	[Medicament] M
LEFT JOIN 
    [alfabeta].[dbo].[manual_farm] MF 
ON  
    CONVERT(int, M.ExtCode_CodeValue) = CONVERT(int, MF.COD_ITEM) 
WHERE
	EntityID IN @EntityIDs
";
            return DapperIO.Query<Medicament>(_connection, sql, new { EntityIDs }, _transaction, true);
        }


		/// <summary>
		/// Matches the patient against EntRoleID. The query has no ORDER BY, so row order is
		/// whatever the server returns.
		/// </summary>
		public async Task<IEnumerable<Medicament>> GetAllFromPatient (int IDPaciente)
		{
			var sql = @"
SELECT 
	[EntityID]
    ,[Quantity]
    ,[Units]
    ,[Route]
    ,[Observation]
    ,[ActIDInit]
    ,[ActIDEnd]
    ,[EntRoleID]
    ,[FromDate]
    ,[ToDate]
    ,[CE_ClassCode]
    ,[CE_CodeValue]
    ,[ExtCode_ClassCode]
    ,[ExtCode_CodeValue]
    ,[State]
    ,[Duration]
    ,[Adherence]
    ,[CauseNoAdherence]
    ,[RouteID]
    ,[Indicaciones_ClassCode]
    ,[Indicaciones_CodeValue]
    ,[Indicaciones_CodeD]
    ,[RecetarCantidad]
    ,[RecetarEnvase]
    ,[PrincipioAct_Code]
    ,[PrincipioAct_Descr]
    ,[AccFarmacologica]
FROM 
	[Medicament]
WHERE
	EntRoleID = @IDPaciente
";

            return await DapperIO.QueryAsync<Medicament>(_connection, sql, new { IDPaciente }, _transaction).ConfigureAwait(false);
		}

        public async Task<IEnumerable<Medicament>> GetHistorialFromPatientByActTypeIds(int IDPaciente, IEnumerable<int> ActTypeIds)
        {
            // Refuses a null list here; an empty list makes Dapper's IN expansion match no rows.
            if (ActTypeIds == null)
            {
                throw new ArgumentNullException("ActTypeIds");
            }

            // Style 103 reads FromDate as dd/mm/yyyy, so "05/11/2020" sorts as 5 November 2020,
            // newest first. Text that fails to parse becomes NULL and sorts after every date in
            // this descending order. A medicament linked to several matching acts is returned once
            // per link.
            var sql = @"
SELECT
    M.[EntityID]
    ,M.[Quantity]
    ,M.[Units]
    ,M.[Route]
    ,M.[Observation]
    ,M.[ActIDInit]
    ,M.[ActIDEnd]
    ,M.[EntRoleID]
    ,M.[FromDate]
    ,M.[ToDate]
    ,M.[CE_ClassCode]
    ,M.[CE_CodeValue]
    ,M.[ExtCode_ClassCode]
    ,M.[ExtCode_CodeValue]
    ,M.[State]
    ,M.[Duration]
    ,M.[Adherence]
    ,M.[CauseNoAdherence]
    ,M.[RouteID]
    ,M.[Indicaciones_ClassCode]
    ,M.[Indicaciones_CodeValue]
    ,M.[Indicaciones_CodeD]
    ,M.[RecetarCantidad]
    ,M.[RecetarEnvase]
    ,M.[PrincipioAct_Code]
    ,M.[PrincipioAct_Descr]
    ,M.[AccFarmacologica]
FROM [Medicament] M
INNER JOIN [ActMedicamentList] AML
    ON AML.EntityID = M.EntityID
INNER JOIN [Act] A
    ON A.ActID = AML.ActID
WHERE
    M.EntRoleID = @IDPaciente
    AND A.ActTypeID IN @ActTypeIds
ORDER BY
    TRY_CONVERT(date, M.[FromDate], 103) DESC
";

            return await DapperIO.QueryAsync<Medicament>(_connection, sql, new { IDPaciente, ActTypeIds }, _transaction).ConfigureAwait(false);
        }

        public Medicament Get (string EntityID)
        {
            var sql = @"
SELECT 
	[EntityID]
    ,[Quantity]
    ,[Units]
    ,[Route]
    ,[Observation]
    ,[ActIDInit]
    ,[ActIDEnd]
    ,[EntRoleID]
    ,[FromDate]
    ,[ToDate]
    ,[CE_ClassCode]
    ,[CE_CodeValue]
    ,[ExtCode_ClassCode]
    ,[ExtCode_CodeValue]
    ,[State]
    ,[Duration]
    ,[Adherence]
    ,[CauseNoAdherence]
    ,[RouteID]
    ,[Indicaciones_ClassCode]
    ,[Indicaciones_CodeValue]
    ,[Indicaciones_CodeD]
    ,[RecetarCantidad]
    ,[RecetarEnvase]
    ,[PrincipioAct_Code]
    ,[PrincipioAct_Descr]
    ,[AccFarmacologica]
FROM 
	[Medicament]
WHERE
	EntityID = @EntityID
";

            // SingleOrDefault gives null when no row has this EntityID and throws when more than
            // one does.
            return DapperIO.Query<Medicament>(_connection, sql, new { EntityID }, _transaction, true).SingleOrDefault();
        }

		public async Task<IEnumerable<Medicament>> GetByAct (string ActID, bool useCollate = false)
		{
			// An empty string is rejected as well as null, both with ArgumentNullException.
			if (String.IsNullOrEmpty (ActID)) {
				throw new ArgumentNullException ("ActID");
			}

			// With useCollate set, COLLATE DATABASE_DEFAULT follows both join columns and
			// AML.ActID, so the comparisons use the database's default collation. For example, the
			// join becomes "AML.EntityID COLLATE DATABASE_DEFAULT = M.EntityID COLLATE
			// DATABASE_DEFAULT". Only fixed text is concatenated; ActID stays a parameter.
			var sql = @"
SELECT
	M.[EntityID]
    ,M.[Quantity]
    ,M.[Units]
    ,M.[Route]
    ,M.[Observation]
    ,M.[ActIDInit]
    ,M.[ActIDEnd]
    ,M.[EntRoleID]
    ,M.[FromDate]
    ,M.[ToDate]
    ,M.[CE_ClassCode]
    ,M.[CE_CodeValue]
    ,M.[ExtCode_ClassCode]
    ,M.[ExtCode_CodeValue]
    ,M.[State]
    ,M.[Duration]
    ,M.[Adherence]
    ,M.[CauseNoAdherence]
    ,M.[RouteID]
    ,M.[Indicaciones_ClassCode]
    ,M.[Indicaciones_CodeValue]
    ,M.[Indicaciones_CodeD]
    ,M.[RecetarCantidad]
    ,M.[RecetarEnvase]
    ,M.[PrincipioAct_Code]
    ,M.[PrincipioAct_Descr]
    ,M.[AccFarmacologica]
FROM
	[Medicament] M
INNER JOIN
	[ActMedicamentList] AML
ON
	AML.EntityID " + (useCollate ? "COLLATE DATABASE_DEFAULT " : "") + @" = M.EntityID " + (useCollate ? "COLLATE DATABASE_DEFAULT " : "") + @"
WHERE
	AML.ActID " + (useCollate ? "COLLATE DATABASE_DEFAULT " : "") + @" = @ActID
";

			return await DapperIO.QueryAsync<Medicament> (_connection, sql, new { ActID }, _transaction).ConfigureAwait (false);
		}

        /// <summary>
        /// Returns dynamic rows whose members take the column aliases (text, codingAlfabeta,
        /// troquel, validoDesde and so on). Unaliased columns keep their own names, such as
        /// PRESENTACION and EntityID. The catalogue fields are null when no manual_farm row
        /// matches, because of the LEFT JOIN.
        /// </summary>
        public IEnumerable<dynamic> GetByActForPrescription(string ActID)
        {
            if (String.IsNullOrEmpty(ActID)) {
                throw new ArgumentNullException ("ActID");
            }

            // Only COD_ITEM gets a collation before its int conversion. The act filter uses plain
            // equality, unlike GetByAct's optional collation.
            var sql = @" 
            SELECT  
	            MF.[PRODUCTO_COMERCIAL] text 
	            ,MF.[COD_ITEM] codingAlfabeta 
	            ,MF.[TROQUEL] troquel 
	            ,MF.[COD_BARRA] cod_barra 
	            ,MF.[PRESENTACION] 
                ,M.[FromDate] validoDesde 
                ,M.[ToDate] validoHasta 
                ,M.[Indicaciones_CodeD] dosageInstruction 
                ,M.[PrincipioAct_Code] 
                ,M.[PrincipioAct_Descr] 
                ,M.[AccFarmacologica] reasonCodeText 
				,M.EntityID
            FROM  
	            [Medicament] M 
            INNER JOIN 
	            [ActMedicamentList] AML 
            ON 
	            AML.EntityID = M.EntityID 
            LEFT JOIN
	            [alfabeta].[dbo].[manual_farm] MF
            ON
	            CONVERT(int, M.ExtCode_CodeValue) = CONVERT(int, MF.COD_ITEM COLLATE DATABASE_DEFAULT)
            WHERE
	            AML.ActID = @ActID
            ";
            return DapperIO.Query(_connection, sql, new { ActID }, _transaction, true);
        }

		/// <summary>
		/// Adds one link row per call. The code makes no check for an existing identical link.
		/// </summary>
		public void InsertActMedicament (string actID, string entityid)
		{
			var sql = @"
INSERT INTO 
	[dbo].[ActMedicamentList]
        (
			[ActID]
           ,[EntityID]
		)
VALUES
	(
		@ActID
		,@EntityID
	)
";

            DapperIO.Execute(_connection, sql, new { ActID = actID, EntityID = entityid }, _transaction);
		}

		/// <summary>
		/// Removes every link row for the act in one statement. The medicament rows themselves are
		/// left in [Medicament].
		/// </summary>
		public void DeleteActMedicament (string ActID)
		{
			var sql = @"
DELETE
	ActMedicamentList
WHERE
	(
		ActID = @ActID
	)
";
			DapperIO.Execute (_connection, sql, new { ActID }, _transaction);
		}
	}
}
