/*
 * Stores an outgoing message as a MessageRequests row and returns the same object with its
 * database ID filled in. The MessageType column and the derived MessageWay value both come from
 * the Mensaje property, and JSONData is stored as serialized JSON text.
 */
using Zenmevo.Webfeel.Models.Messaging;
using Newtonsoft.Json;
using System;

namespace Zenmevo.Webfeel.IO.Messaging
{
    public class DBMessageIO : IO
    {
        public DBMessageIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        /// <summary>
        /// Guarda el mensaje
        /// </summary>
        /// <param name="message">messaje a guardar</param>
        /// <returns>mensaje retornado con ID de la base de datos</returns>
        public DBMessage Insert(DBMessage message)
        {
            // The trailing SELECT SCOPE_IDENTITY() returns the identity value created by this
            // INSERT within the same batch, and that value is read back as the result.
            const string SQL =
                @"
INSERT INTO [dbo].[MessageRequests]
           ([SenderSystemID]
           ,[SenderMessageID]
           ,[Command]
           ,[MessageType]
           ,[MessageStatus]
           ,[MessageStatusDT]
           ,[MessageDestinations]
           ,[MessageRetries]
           ,[MessageRetryInterval]
           ,[MessageWay]
           ,[MessageTemplate]
           ,[XMLData]
           ,[JSONData]
           ,[CreationDT]
           ,[DeliveryDT]
           ,[ExpirationDT])
     VALUES
           (@SenderSystemID
           ,@SenderMessageID
           ,@Command
           ,@MessageType
           ,@MessageStatus
           ,@MessageStatusDT
           ,@MessageDestinations
           ,@MessageRetries
           ,@MessageRetryInterval
           ,@MessageWay
           ,@MessageTemplate
           ,@XMLData
           ,@JSONData
           ,@CreationDT
           ,@DeliveryDT
           ,@ExpirationDT)

SELECT SCOPE_IDENTITY()
";
            // MessageWay is "EMAIL" only for EmailMessage payloads; any other payload type is
            // stored with a null MessageWay.
            string type = null;
            if (message.Mensaje is EmailMessage)
            {
                type = "EMAIL";
            }

            // Mensaje must be set, because its Type is read here. JSONData goes through Json.NET,
            // so a null object is stored as the text "null" and not as a database NULL.
            var paramsQuery = new
            {
                SenderSystemID = message.SenderSystemID,
                SenderMessageID = message.SenderMessageID,
                Command = message.Command,
                MessageType = message.Mensaje.Type,
                MessageStatus = message.Status,
                MessageStatusDT = message.StatusDT,
                MessageDestinations = message.MessageDestinations,
                MessageRetries = message.MessageRetries,
                MessageRetryInterval = message.MessageRetryInterval,
                MessageWay = type,
                MessageTemplate = message.Template,
                XMLData = message.XMLData,
                JSONData = JsonConvert.SerializeObject(message.JSONData),
                CreationDT = message.CreationDT,
                DeliveryDT = message.DeliveryDT,
                ExpirationDT = message.ExpirationDT
            };


            // The identity overwrites message.ID, which changes the caller's object as well as the
            // returned reference.
            message.ID = DapperIO.QuerySingle<int>(_connection, SQL, paramsQuery, _transaction);

            return message;
        }
    }
}
