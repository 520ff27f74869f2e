/*
 * Reads Act rows tied to one patient entity role through Participation, leaving out any act that
 * is the target of an ActRels row of the given relation type. GetByPatient lists such acts with
 * their type description, and GetContact fetches one of them by ID under the same patient and
 * exclusion filters. Both use the connection and optional transaction handed to the base class.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.Webfeel.IO.Contactos
{
    /// <summary>
    /// Row shape that Dapper fills by column name; ActTypeDesc is filled only by GetByPatient,
    /// because GetContact's query does not select it and so leaves it at its default.
    /// </summary>
    public class ContactoActData
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public int ActMood { get; set; }
        public DateTime? ActDateFrom { get; set; }
        public DateTime? ActDateTo { get; set; }
        public DateTime CreationDT { get; set; }
        public DateTime LastUpdateDT { get; set; }
        public string XMLData { get; set; }
        public string XSDPath { get; set; }
        public string ActTypeDesc { get; set; }
    }

    public class ContactoIO : IO
    {
        public ContactoIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        /// <summary>
        /// Dapper expands the IN lists from the arrays, so an empty list matches no rows, and a
        /// null sequence fails at ToArray before any query runs. An act is returned once for each
        /// of the patient's matching Participation rows, newest ActDateFrom first, with ties broken
        /// by latest LastUpdateDT.
        /// </summary>
        public IEnumerable<ContactoActData> GetByPatient(
            int patientEntRoleID,
            IEnumerable<int> actTypeIDs,
            IEnumerable<int> participationTypes,
            int historicalRelationTypeID)
        {
            // XMLData is converted to nvarchar(max) in SQL so it arrives as text for the string
            // XMLData property.
            return DapperIO.Query<ContactoActData>(
                _connection,
@"
SELECT
    a.ActID, a.ActTypeID, a.ActMood, a.ActDateFrom, a.ActDateTo,
    a.CreationDT, a.LastUpdateDT, CONVERT(nvarchar(max), a.XMLData) AS XMLData,
    a.XSDPath, at.ActTypeDesc
FROM Act a
INNER JOIN Participation patient
    ON patient.ActID = a.ActID
   AND patient.EntRoleID = @PatientEntRoleID
   AND patient.ParticipationType IN @ParticipationTypes
INNER JOIN ActType at ON at.ActTypeID = a.ActTypeID
WHERE a.ActTypeID IN @ActTypeIDs
  AND NOT EXISTS (
      SELECT 1
      FROM ActRels historical
      WHERE historical.ActIDTarget = a.ActID
        AND historical.RelTypeID = @HistoricalRelationTypeID)
ORDER BY a.ActDateFrom DESC, a.LastUpdateDT DESC",
                new
                {
                    PatientEntRoleID = patientEntRoleID,
                    ActTypeIDs = actTypeIDs.ToArray(),
                    ParticipationTypes = participationTypes.ToArray(),
                    HistoricalRelationTypeID = historicalRelationTypeID
                },
                _transaction);
        }

        /// <summary>
        /// Returns null when the act does not exist, has another type, is not linked to the patient
        /// through one of the participation types, or is the target of the historical relation; TOP
        /// 1 keeps several matching Participation rows from making QuerySingleOrDefault throw.
        /// </summary>
        public ContactoActData GetContact(
            string actID,
            int patientEntRoleID,
            int actTypeID,
            IEnumerable<int> participationTypes,
            int historicalRelationTypeID)
        {
            return _connection.QuerySingleOrDefault<ContactoActData>(
@"
SELECT TOP 1
    a.ActID, a.ActTypeID, a.ActMood, a.ActDateFrom, a.ActDateTo,
    a.CreationDT, a.LastUpdateDT, a.XMLData, a.XSDPath
FROM Act a
INNER JOIN Participation patient
    ON patient.ActID = a.ActID
   AND patient.EntRoleID = @PatientEntRoleID
   AND patient.ParticipationType IN @ParticipationTypes
WHERE a.ActID = @ActID
  AND a.ActTypeID = @ActTypeID
  AND NOT EXISTS (
      SELECT 1 FROM ActRels historical
      WHERE historical.ActIDTarget = a.ActID AND historical.RelTypeID = @HistoricalRelationTypeID)",
                new
                {
                    ActID = actID,
                    PatientEntRoleID = patientEntRoleID,
                    ActTypeID = actTypeID,
                    ParticipationTypes = participationTypes.ToArray(),
                    HistoricalRelationTypeID = historicalRelationTypeID
                },
                _transaction);
        }
    }
}
