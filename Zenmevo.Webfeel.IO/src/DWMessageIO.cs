/*
 * Stores reminder messages in the DWMessage table and builds reminder report data from them. One
 * method inserts a row. The query methods take a creation-date window or an id list and run SQL
 * through DapperIO, using the connection and optional transaction kept by the base IO class. Email
 * outcome is read from MessageStatus. WhatsApp outcome is read from markers in MessageJson or from
 * the WSPmessageStatus node of MessageXML. Patient actions come from LogTurnos rows joined on
 * idCita = idTurno and sorted by Origen. Reminder rows are selected by the type list in
 * Enums.RemindersMessagesTypes.
 */
namespace Zenmevo.Webfeel.IO {
    using System;
    using System.Data;
    using System.Collections.Generic;
    using System.Linq;
    using Zenmevo.Webfeel.Models;
    using System.Threading.Tasks;

    /// <summary>
    /// Has no state of its own: every query and the insert use the _connection and _transaction
    /// fields set up by the base class.
    /// </summary>
    public class DWMessageIO : IO
    {
        /// <summary>
        /// When tran is null, statements run without a transaction; otherwise every call from this
        /// instance joins that transaction.
        /// </summary>
        public DWMessageIO(IDbConnection connection, IDbTransaction tran = null) : base(connection, tran) { }

        /// <summary>
        /// Writes one row and returns nothing, so no generated IDMessage comes back to the caller.
        /// </summary>
        public void Insert(DWMessage dwMessage)
        {

            // Rejects null before any SQL is built, so no half-formed insert reaches the database.
            if (dwMessage == null)
            {
                throw new ArgumentNullException(nameof(dwMessage));
            }

            #region Query
            // Each @name is bound from the DWMessage property of the same name, so renaming a
            // model property breaks this statement.
            string strSQL = @"
INSERT INTO DWMessage
    (MessageDateTo, MessageDateFrom, LastUpdateMessage, CreateMessage, MessageXML, MessageJson, MessageWay, MessageRepetition, MessageStatus, MessageType, RoleID, EntityID, idTransaccion, idCita)
VALUES
    (@MessageDateTo, @MessageDateFrom, @LastUpdateMessage, @CreateMessage, @MessageXML, @MessageJson, @MessageWay, @MessageRepetition, @MessageStatus, @MessageType, @RoleID, @EntityID, @idTransaccion, @idCita)
";
            #endregion

            // Passes the entity itself as the parameter object and runs inside the instance
            // transaction when there is one.
            DapperIO.Execute(_connection, strSQL, dwMessage, _transaction);
        }

        /// <summary>
        /// Obtiene los detalles de mensajes enviados (tipo="desencadenante" el enum Reminders) y su estado por Whatsapp y EMAIL agrupados por tipo de mensaje envíado.
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public async Task<List<RecordatoriosRecuento>> GetRemindersSentRecounts(DateTime startDate, DateTime endDate)
        {
            #region Query
            // The CTE keeps rows created in the window whose stored type is in the reminder list.
            // For the three Reminder_D-0/D-2/D-5 types it replaces the type with the
            // /message/messageType value from the XML. The outer WHERE tests the list again
            // against that replaced type, so a D-2 row whose XML names a type outside the list, or
            // has no such node (value() gives NULL), is dropped from the counts. Each SUM is
            // independent: one row with 'Email Enviado' and 'WSP:OK' in its JSON adds 1 to both
            // EmailEnviados and WhatsappEnviados.
            var query = $@"
                -- Optimización: Usar CTE sin tabla temporal y WITH(NOLOCK)
                WITH FilteredMessages AS (
                    SELECT
                        CASE
                            WHEN MessageType IN ('Reminder_D-0', 'Reminder_D-2','Reminder_D-5')
                            THEN MessageXML.value('(/message/messageType)[1]', 'VARCHAR(100)')
                            ELSE MessageType
                        END AS MessageType,
                        MessageStatus,
                        MessageJSON,
                        MessageXML
                    FROM DWMessage WITH(NOLOCK)
                    WHERE
                        CreateMessage >= @StartDate
                        AND CreateMessage <= @EndDate
                        AND MessageType IN @RemindersMessagesTypes
                )
                SELECT
                    MessageType,
                    SUM(CASE WHEN MessageStatus = 'Email Enviado' THEN 1 ELSE 0 END) AS EmailEnviados,
                    SUM(CASE WHEN MessageStatus = 'Error En EMAIL' THEN 1 ELSE 0 END) AS EmailErrores,
                    SUM(CASE WHEN MessageJson LIKE '%WSP:OK%' THEN 1 ELSE 0 END) AS WhatsappEnviados,
                    SUM(CASE
                        WHEN MessageJson LIKE '%WSP:Error%' OR MessageJson LIKE '%WSP: Error%' THEN 1
                        WHEN MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%' THEN 1
                        ELSE 0
                    END) AS WhatsappErrores
                FROM FilteredMessages
                WHERE MessageType IN @RemindersMessagesTypes
                GROUP BY MessageType
            ";
            #endregion
            // Both bounds are inclusive. An endDate at midnight therefore leaves out rows created
            // later that same day. The type list is passed as one parameter and expanded by the
            // query helper into the IN list used in both WHERE clauses.
            var parameters = new { StartDate = startDate, EndDate = endDate, RemindersMessagesTypes = Enums.RemindersMessagesTypes };

            // WhatsappErrores counts a row at most once: the CASE stops at the first match, so a
            // JSON error and an XML 'Error:' status on the same row still add 1.
            var recounts = await DapperIO.QueryAsync<RecordatoriosRecuento>(_connection, query, parameters, _transaction, 300).ConfigureAwait(false);
            // Keeps a null result from the helper as null instead of turning it into an empty
            // list.
            return recounts?.ToList();
        }

        /// <summary>
        /// Obtiene los detalles de mensajes enviados (tipo="desencadenante" el enum Reminders) y su cantidad de acciones agrupados por tipo de mensaje envíado.
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public async Task<List<RecordatoriosAccionesRecuento>> GetRemindersActionsRecounts(DateTime startDate, DateTime endDate)
        {
            #region Query
            // Only rows that reached the patient are kept: email status 'Email Enviado', or JSON
            // starting with 'Envio de WSP:OK'. This is a prefix match, unlike the contains match
            // used in the sent counts. Here only D-0 and D-2 are retyped from the XML; D-5 keeps
            // its stored type. Log rows are limited to the same date window, four origins and two
            // operations. The join then pairs each origin only with message types containing the
            // matching D-0, D-2 or D-5 text.
            var query = $@"
                -- Optimización: Usar CTE y WITH(NOLOCK) para evitar bloqueos
                WITH FilteredMessages AS (
                    SELECT
                        d.idCita,
                        CASE
                            WHEN d.MessageType IN ('Reminder_D-0', 'Reminder_D-2')
                            THEN d.MessageXML.value('(/message/messageType)[1]', 'VARCHAR(100)')
                            ELSE d.MessageType
                        END AS MessageType,
                        d.MessageStatus,
                        d.MessageJson
                    FROM DWMessage d WITH(NOLOCK)
                    WHERE
                        d.CreateMessage >= @StartDate
                        AND d.CreateMessage <= @EndDate
                        AND d.MessageType IN @RemindersMessagesTypes
                        AND (d.MessageStatus = 'Email Enviado' OR d.MessageJson LIKE 'Envio de WSP:OK%')
                ),
                FilteredLogTurnos AS (
                    SELECT
                        l.idTurno,
                        l.Origen,
                        l.Operacion
                    FROM LogTurnos l WITH(NOLOCK)
                    WHERE
                        l.fecha >= @StartDate
                        AND l.fecha <= @EndDate
                        AND l.Origen IN ('Email_R_0', 'Email_R_2', 'Email_R_5', 'WhatsApp_R_5')
                        AND l.Operacion IN ('TURNO CONFIRMADO', 'CANCELAR TURNO')
                )
                SELECT
                    fm.MessageType,
                    flt.Origen,
                    SUM(CASE WHEN flt.Operacion = 'TURNO CONFIRMADO' THEN 1 ELSE 0 END) AS Confirmaciones,
                    SUM(CASE WHEN flt.Operacion = 'CANCELAR TURNO' THEN 1 ELSE 0 END) AS Cancelaciones
                FROM FilteredMessages fm
                INNER JOIN FilteredLogTurnos flt ON fm.idCita = flt.idTurno
                    AND (
                        (flt.Origen = 'Email_R_0' AND fm.MessageType LIKE '%D-0%') OR
                        (flt.Origen = 'Email_R_2' AND fm.MessageType LIKE '%D-2%') OR
                        (flt.Origen = 'Email_R_5' AND fm.MessageType LIKE '%D-5%') OR
                        (flt.Origen = 'WhatsApp_R_5' AND fm.MessageType LIKE '%D-5%')
                    )
                GROUP BY fm.MessageType, flt.Origen
                ORDER BY fm.MessageType
            ";
            #endregion
            // Same window and type list as the sent counts. The log side is filtered by
            // LogTurnos.fecha against the same bounds.
            var parameters = new { StartDate = startDate, EndDate = endDate, RemindersMessagesTypes = Enums.RemindersMessagesTypes };

            // Counts are counts of joined pairs, so each message is matched against every fitting
            // log row. Example: one D-5 message for a turn with an Email_R_5 confirmation and a
            // WhatsApp_R_5 cancellation gives two rows. (D-5, Email_R_5) has Confirmaciones 1, and
            // (D-5, WhatsApp_R_5) has Cancelaciones 1. Two sent D-5 messages for that turn would
            // double both.
            var recounts = await DapperIO.QueryAsync<RecordatoriosAccionesRecuento>(_connection, query, parameters, _transaction, 300).ConfigureAwait(false);
            // A null helper result stays null.
            return recounts?.ToList();
        }

        /// <summary>
        /// Obtiene los detalles de mensajes con errores (status="Error en EMAIL" o JSON con "Error:") para los recordatorios
        /// </summary>
        /// <param name="startDate">Fecha de inicio del rango</param>
        /// <param name="endDate">Fecha de fin del rango</param>
        /// <returns>Lista de recordatorios con errores</returns>
        public async Task<List<RecordatorioError>> GetRemindersErrors(DateTime startDate, DateTime endDate)
        {
            #region Query
            // Each contact field tries the /message/... XML shape first, then
            // /root/message/messageParameters/... . For FechaTurno, TRY_CAST turns an unparsable
            // date into NULL, so the next candidate and finally MessageDateTo are used. Sede comes
            // from a LEFT JOIN to the newest LogTurnos row with a non-null IdSede for the turn
            // (ROW_NUMBER by Fecha descending, rn = 1). This adds at most one row per message and
            // gives 'Sin Sede' when none exists. The WHERE keeps only rows matching at least one
            // email or WhatsApp error marker, newest first.
            var query = $@"
                SELECT
                    d.IDMessage,
                    d.idCita,
                    CASE
                        WHEN d.MessageType IN ('Reminder_D-0', 'Reminder_D-2')
                        THEN d.MessageXML.value('(/message/messageType)[1]', 'VARCHAR(100)')
                        ELSE d.MessageType
                    END AS MessageType,
                    d.MessageStatus,
                    d.MessageJson,
                    d.MessageXML,
                    d.CreateMessage,
                    COALESCE(
                        TRY_CAST(d.MessageXML.value('(/message/scheduleDate)[1]', 'VARCHAR(50)') AS DATETIME),
                        TRY_CAST(d.MessageXML.value('(/root/message/messageParameters/Date)[1]', 'VARCHAR(50)') AS DATETIME),
                        d.MessageDateTo
                    ) AS FechaTurno,
                    COALESCE(
                        d.MessageXML.value('(/message/eMail)[1]', 'VARCHAR(255)'),
                        d.MessageXML.value('(/root/message/messageParameters/eMail)[1]', 'VARCHAR(255)')
                    ) AS EmailPaciente,
                    COALESCE(
                        d.MessageXML.value('(/message/phoneNumber)[1]', 'VARCHAR(100)'),
                        d.MessageXML.value('(/message/phone)[1]', 'VARCHAR(100)'),
                        d.MessageXML.value('(/root/message/messageParameters/Phone)[1]', 'VARCHAR(100)')
                    ) AS TelefonoPaciente,
                    COALESCE(
                        d.MessageXML.value('(/message/naturalPersonCode)[1]', 'VARCHAR(50)'),
                        d.MessageXML.value('(/root/message/messageParameters/NumDoc)[1]', 'VARCHAR(50)')
                    ) AS NaturalPersonCode,
                    COALESCE(
                        d.MessageXML.value('(/message/patientName)[1]', 'VARCHAR(255)'),
                        d.MessageXML.value('(/root/message/messageParameters/Patient)[1]', 'VARCHAR(255)')
                    ) AS NombrePaciente,
                    ISNULL(CAST(lt.IdSede AS VARCHAR), 'Sin Sede') AS Sede,
                    CASE
                        -- Error en ambos canales (Email Y WhatsApp)
                        WHEN d.MessageStatus = 'Error En EMAIL' AND (d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%' OR d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%') THEN 'Error Email y WhatsApp'
                        -- Solo error de Email
                        WHEN d.MessageStatus = 'Error En EMAIL' THEN 'Error Email'
                        -- Solo error de WhatsApp
                        WHEN d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%' THEN 'Error WhatsApp'
                        WHEN d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%' THEN 'Error WhatsApp'
                        ELSE 'Otro Error'
                    END AS TipoError,
                    -- Estado del Email
                    CASE
                        WHEN d.MessageStatus = 'Email Enviado' THEN 'Enviado'
                        WHEN d.MessageStatus = 'Error En EMAIL' THEN 'Error en Email'
                        ELSE NULL
                    END AS EstadoEmail,
                    -- Estado del WhatsApp
                    CASE
                        WHEN d.MessageJson LIKE '%WSP:OK%' THEN 'Enviado'
                        WHEN d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%'
                        THEN SUBSTRING(d.MessageJson, CHARINDEX('Error', d.MessageJson), LEN(d.MessageJson))
                        WHEN d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%'
                        THEN d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)')
                        ELSE NULL
                    END AS EstadoWhatsApp,
                    -- Mantener MensajeError por compatibilidad
                    CASE
                        WHEN d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%'
                        THEN SUBSTRING(d.MessageJson, CHARINDEX('Error', d.MessageJson), LEN(d.MessageJson))
                        WHEN d.MessageStatus = 'Error En EMAIL'
                        THEN d.MessageJson
                        ELSE d.MessageJson
                    END AS MensajeError
                FROM DWMessage d WITH(NOLOCK)
                LEFT JOIN (
                    SELECT IdTurno, IdSede, ROW_NUMBER() OVER (PARTITION BY IdTurno ORDER BY Fecha DESC) AS rn
                    FROM LogTurnos WITH(NOLOCK)
                    WHERE IdSede IS NOT NULL
                ) lt ON d.idCita = lt.IdTurno AND lt.rn = 1
                WHERE
                    d.CreateMessage >= @StartDate
                    AND d.CreateMessage <= @EndDate
                    AND d.MessageType IN @RemindersMessagesTypes
                    AND (
                        d.MessageStatus = 'Error En EMAIL'
                        OR d.MessageJson LIKE '%WSP:Error%'
                        OR d.MessageJson LIKE '%WSP: Error%'
                        OR d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%'
                    )
                ORDER BY d.CreateMessage DESC
            ";
            #endregion
            // Same inclusive window and reminder type list as the other report queries.
            var parameters = new { StartDate = startDate, EndDate = endDate, RemindersMessagesTypes = Enums.RemindersMessagesTypes };

            // TipoError checks the combined case first. Status 'Error En EMAIL' together with JSON
            // 'Envio de WSP:Error timeout' gives 'Error Email y WhatsApp'. For that JSON,
            // EstadoWhatsApp and MensajeError take the text from the first 'Error' to the end,
            // 'Error timeout'.
            var errors = await DapperIO.QueryAsync<RecordatorioError>(_connection, query, parameters, _transaction, 300).ConfigureAwait(false);
            // A null helper result stays null.
            return errors?.ToList();
        }

        /// <summary>
        /// Obtiene los detalles de mensajes con errores filtrados por IDs específicos.
        /// Se usa para mostrar las entradas eliminadas en el reporte diario.
        /// </summary>
        /// <param name="errorIds">Lista de IDs de DWMessage a obtener</param>
        /// <returns>Lista de recordatorios con errores correspondientes a los IDs proporcionados</returns>
        public async Task<List<RecordatorioError>> GetReminderErrorsByIds(List<int> errorIds)
        {
            // A null or empty id list returns an empty list at once, with no database call.
            if (errorIds == null || !errorIds.Any())
            {
                return new List<RecordatorioError>();
            }

            #region Query
            // Uses the same column logic as GetRemindersErrors, including the newest-sede lookup.
            // It filters only by IDMessage: no date window, type list or error condition applies.
            // A requested id for a row without any error marker therefore still comes back, with
            // TipoError 'Otro Error' and MensajeError equal to the raw JSON.
            var query = $@"
                SELECT
                    d.IDMessage,
                    d.idCita,
                    CASE
                        WHEN d.MessageType IN ('Reminder_D-0', 'Reminder_D-2')
                        THEN d.MessageXML.value('(/message/messageType)[1]', 'VARCHAR(100)')
                        ELSE d.MessageType
                    END AS MessageType,
                    d.MessageStatus,
                    d.MessageJson,
                    d.MessageXML,
                    d.CreateMessage,
                    COALESCE(
                        TRY_CAST(d.MessageXML.value('(/message/scheduleDate)[1]', 'VARCHAR(50)') AS DATETIME),
                        TRY_CAST(d.MessageXML.value('(/root/message/messageParameters/Date)[1]', 'VARCHAR(50)') AS DATETIME),
                        d.MessageDateTo
                    ) AS FechaTurno,
                    COALESCE(
                        d.MessageXML.value('(/message/eMail)[1]', 'VARCHAR(255)'),
                        d.MessageXML.value('(/root/message/messageParameters/eMail)[1]', 'VARCHAR(255)')
                    ) AS EmailPaciente,
                    COALESCE(
                        d.MessageXML.value('(/message/phoneNumber)[1]', 'VARCHAR(100)'),
                        d.MessageXML.value('(/message/phone)[1]', 'VARCHAR(100)'),
                        d.MessageXML.value('(/root/message/messageParameters/Phone)[1]', 'VARCHAR(100)')
                    ) AS TelefonoPaciente,
                    COALESCE(
                        d.MessageXML.value('(/message/naturalPersonCode)[1]', 'VARCHAR(50)'),
                        d.MessageXML.value('(/root/message/messageParameters/NumDoc)[1]', 'VARCHAR(50)')
                    ) AS NaturalPersonCode,
                    COALESCE(
                        d.MessageXML.value('(/message/patientName)[1]', 'VARCHAR(255)'),
                        d.MessageXML.value('(/root/message/messageParameters/Patient)[1]', 'VARCHAR(255)')
                    ) AS NombrePaciente,
                    ISNULL(CAST(lt.IdSede AS VARCHAR), 'Sin Sede') AS Sede,
                    CASE
                        -- Error en ambos canales (Email Y WhatsApp)
                        WHEN d.MessageStatus = 'Error En EMAIL' AND (d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%' OR d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%') THEN 'Error Email y WhatsApp'
                        -- Solo error de Email
                        WHEN d.MessageStatus = 'Error En EMAIL' THEN 'Error Email'
                        -- Solo error de WhatsApp
                        WHEN d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%' THEN 'Error WhatsApp'
                        WHEN d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%' THEN 'Error WhatsApp'
                        ELSE 'Otro Error'
                    END AS TipoError,
                    -- Estado del Email
                    CASE
                        WHEN d.MessageStatus = 'Email Enviado' THEN 'Enviado'
                        WHEN d.MessageStatus = 'Error En EMAIL' THEN 'Error en Email'
                        ELSE NULL
                    END AS EstadoEmail,
                    -- Estado del WhatsApp
                    CASE
                        WHEN d.MessageJson LIKE '%WSP:OK%' THEN 'Enviado'
                        WHEN d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%'
                        THEN SUBSTRING(d.MessageJson, CHARINDEX('Error', d.MessageJson), LEN(d.MessageJson))
                        WHEN d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)') LIKE 'Error:%'
                        THEN d.MessageXML.value('(/root/WSPmessageStatus)[1]', 'VARCHAR(500)')
                        ELSE NULL
                    END AS EstadoWhatsApp,
                    -- Mantener MensajeError por compatibilidad
                    CASE
                        WHEN d.MessageJson LIKE '%WSP:Error%' OR d.MessageJson LIKE '%WSP: Error%'
                        THEN SUBSTRING(d.MessageJson, CHARINDEX('Error', d.MessageJson), LEN(d.MessageJson))
                        WHEN d.MessageStatus = 'Error En EMAIL'
                        THEN d.MessageJson
                        ELSE d.MessageJson
                    END AS MensajeError
                FROM DWMessage d WITH(NOLOCK)
                LEFT JOIN (
                    SELECT IdTurno, IdSede, ROW_NUMBER() OVER (PARTITION BY IdTurno ORDER BY Fecha DESC) AS rn
                    FROM LogTurnos WITH(NOLOCK)
                    WHERE IdSede IS NOT NULL
                ) lt ON d.idCita = lt.IdTurno AND lt.rn = 1
                WHERE d.IDMessage IN @ErrorIds
                ORDER BY d.CreateMessage DESC
            ";
            #endregion
            // The id list is expanded by the query helper into the IN list.
            var parameters = new { ErrorIds = errorIds };

            // Ids with no matching DWMessage row just produce no output row, so the result can be
            // shorter than errorIds.
            var errors = await DapperIO.QueryAsync<RecordatorioError>(_connection, query, parameters, _transaction, 300).ConfigureAwait(false);
            // A null helper result stays null.
            return errors?.ToList();
        }

        /// <summary>
        /// Obtiene los detalles de mensajes acciones para los recordatorios con estado "Email Enviado" y 
        /// atributos Confirmaciones y Cancelaciones para acciones relacionadas por via Whatsapp (origen="WhatsApp_R_5"), 
        /// Email Mismo día(origen="Email_R_0"), Email Dos Días(origen="Email_R_2"), Email Cinco Días(origen="Email_R_5")
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public async Task<List<RecordatorioAccion>> GetRemindersAction(DateTime startDate, DateTime endDate)
        {
            #region Query
            // The CTE groups reminder rows in the window by idCita. The sent condition sits in the
            // LEFT JOIN ON clause rather than the WHERE, so unsent messages still give a cita row,
            // with zero sums. Each SUM counts log rows for one origin and operation, repeated once
            // per matching message of that cita. The outer query joins back to every DWMessage row
            // of the cita in the window, of any type, and each row carries the cita-wide flags. A
            // NULL idCita forms its own group, but the equality join then drops it.
            var query = $@"
                  WITH RemindersWithActions AS (SELECT
	                d.idCita
                        ,SUM(CASE
                            WHEN l.Operacion = 'TURNO CONFIRMADO' and l.Origen = 'WhatsApp_R_5' THEN 1
                            ELSE 0 END) AS ConfirmacionesWhatsapp
	                ,SUM(CASE
		                WHEN l.Operacion = 'CANCELAR TURNO' and l.Origen = 'WhatsApp_R_5' THEN 1
		                ELSE 0 END) AS CancelacionesWhatsapp
					,SUM(CASE
		                WHEN l.Operacion = 'TURNO CONFIRMADO' and l.Origen = 'Email_R_0' THEN 1
		                ELSE 0 END) AS ConfirmacionesEmail_MismoDia
	                ,SUM(CASE
		                WHEN l.Operacion = 'CANCELAR TURNO' and l.Origen = 'Email_R_0' THEN 1
		                ELSE 0 END) AS CancelacionesEmail_MismoDia
	                ,SUM(CASE
		                WHEN l.Operacion = 'TURNO CONFIRMADO' and l.Origen = 'Email_R_2' THEN 1
		                ELSE 0 END) AS ConfirmacionesEmail_DosDias
	                ,SUM(CASE
		                WHEN l.Operacion = 'CANCELAR TURNO' and l.Origen = 'Email_R_2' THEN 1
						ELSE 0 END) AS CancelacionesEmail_DosDias
					,SUM(CASE
		                WHEN l.Operacion = 'TURNO CONFIRMADO' and l.Origen = 'Email_R_5' THEN 1
		                ELSE 0 END) AS ConfirmacionesEmail_CincoDias
	                ,SUM(CASE
		                WHEN l.Operacion = 'CANCELAR TURNO' and l.Origen = 'Email_R_5' THEN 1
		                ELSE 0 END) AS CancelacionesEmail_CincoDias
                    FROM DWMessage d
                    LEFT JOIN LogTurnos l ON d.idCita = l.idTurno
                        AND (l.Origen = 'Email_R_0' or l.Origen = 'Email_R_2' or l.Origen = 'Email_R_5' or l.Origen = 'WhatsApp_R_5')
                        AND (d.MessageStatus = 'Email Enviado' or d.MessageJson LIKE 'Envio de WSP:OK%')
                    WHERE
                        CreateMessage >= @StartDate
                        AND CreateMessage <= @EndDate
                        AND MessageType IN @RemindersMessagesTypes
                    GROUP BY
                        d.idCita
	              )

                  SELECT
	                    dw.idCita
	                    ,dw.messagetype
	                    ,dw.MessageXML
                        ,dw.LastUpdateMessage
	                    ,cast ( (CASE
                                WHEN dw.MessageJson LIKE 'Envio de WSP:OK%' or dw.MessageJson = 'Envio de WSP:El mensaje ya existe' THEN 1
                                ELSE 0 END) as  bit) as WhatsappEnviado
	                    ,cast ((CASE
                                WHEN dw.MessageStatus = 'Email Enviado'  THEN 1
                                ELSE 0 END) as  bit) as EmailEnviado
                        ,cast (RemindersWithActions.ConfirmacionesWhatsapp as  bit) as ConfirmacionWhatsapp
	                    ,cast (RemindersWithActions.CancelacionesWhatsapp as  bit) as CancelacionWhatsapp
	                    ,cast (RemindersWithActions.ConfirmacionesEmail_MismoDia as  bit) as ConfirmacionesEmailMismoDia
	                    ,cast (RemindersWithActions.CancelacionesEmail_MismoDia as  bit) as CancelacionesEmailMismoDia
						,cast (RemindersWithActions.ConfirmacionesEmail_DosDias as  bit) as ConfirmacionesEmailDosDias
	                    ,cast (RemindersWithActions.CancelacionesEmail_DosDias as  bit) as CancelacionesEmailDosDias
					    ,cast (RemindersWithActions.ConfirmacionesEmail_CincoDias as  bit) as ConfirmacionesEmailCincoDias
	                    ,cast (RemindersWithActions.CancelacionesEmail_CincoDias as  bit) as CancelacionesEmailCincoDias
                  FROM DWMessage dw
                  JOIN RemindersWithActions ON dw.idcita = RemindersWithActions.idcita
                  WHERE dw.CreateMessage >= @StartDate
                  AND dw.CreateMessage <= @EndDate
                  ORDER BY dw.MessageType
            ";
            #endregion
            // RemindersMessagesTypes filters only the CTE. The outer select applies just the date
            // window.
            var parameters = new { StartDate = startDate, EndDate = endDate, RemindersMessagesTypes = Enums.RemindersMessagesTypes };

            // Casting a count to bit gives 1 for any non-zero value: three confirmations become
            // ConfirmacionWhatsapp = 1. WhatsappEnviado is also set for the exact JSON 'Envio de
            // WSP:El mensaje ya existe'.
            var actions = await DapperIO.QueryAsync<RecordatorioAccion>(_connection, query, parameters, _transaction, 300).ConfigureAwait(false);
            // A null helper result stays null.
            return actions?.ToList();
        }
    }
}
