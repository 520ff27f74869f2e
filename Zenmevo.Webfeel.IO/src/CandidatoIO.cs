/*
 * Stores and looks up candidate persons on a shared connection and optional transaction. Create
 * writes an Entity row and a Person row in one batch and keeps an XML snapshot of document, names,
 * birth date and sex. Update overwrites the XML of an entity's EntityRole rows. Search builds a
 * WHERE clause from a role and an optional document fragment and hands it to HaceGet, which joins
 * person, role, participation and act rows and folds them into a single Candidato.
 */
using Zenmevo.Webfeel.Models;
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.IO
{
    public class CandidatoIO : IO
    {
        public CandidatoIO(System.Data.IDbConnection connection, System.Data.IDbTransaction tran = null)
                  : base(connection, tran)
        { }

        /// <summary>
        /// Crea un candidato en la base de datos
        /// </summary>
        public Candidato Create(Candidato candidato, string user = null)
        {
            if (candidato == null)
            {
                throw new ArgumentNullException("candidato");
            }

            // An EntityID already set is kept; otherwise a new upper-case GUID string is assigned,
            // and that same value feeds both INSERTs and stays on the returned candidate.
            candidato.EntityID = candidato.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);

            //Se pasa a string la fecha de nacimiento
            var fechaNascimiento = candidato.DOB != DateTime.MinValue ? candidato.DOB.ToString("s", CultureInfo.InvariantCulture) : null;
            // Documento must be set and its Value must contain a dash, because index 1 is read
            // below; "DNI-12345678" yields "12345678", while a value with no dash throws
            // IndexOutOfRangeException.
            var documento = candidato.Documento.Value.Split('-');

            // Both INSERTs share @EntityID and run as one command; CreationDate is taken from the
            // server clock, and father surname, mother surname and DOD are written as NULL.
            const string insertString = @"
INSERT INTO [dbo].[Entity]
           ([EntityID] ,[CreationDate] ,[CreatedBy] ,[ConsolidatedXML])
     VALUES
           (@EntityID, GETDATE(), @User, @ConsolidatedXML)

INSERT INTO [dbo].[Person]
           ([EntityID],[Names],[FatherSurname],[SurNames],[MotherSurname],[DOB],[DOD],[Sex])
     VALUES
           (@EntityID, @Names, NULL, @SurNames, NULL, @DOB, NULL, @Sexo)
";

            // Names falls back to an empty string when null, but SurNames has no such guard and a
            // null surname throws here; the Person columns get upper-cased values while the XML
            // keeps the original casing.
            var parameters = new
            {
                user,
                Names = (candidato.Names ?? "").ToUpper(CultureInfo.InvariantCulture),
                SurNames = candidato.SurNames.ToUpper(CultureInfo.InvariantCulture),
                candidato.EntityID,
                candidato.Sexo,
                DOB = fechaNascimiento,
                ConsolidatedXML = new XElement("Candidato",
                    new XElement("TipoDocuento", candidato.Documento.Type),
                    new XElement("Docuento", documento[1]),
                    new XElement("SurNames", candidato.SurNames),
                    new XElement("Names", candidato.Names),
                    new XElement("DOB", fechaNascimiento),
                    new XElement("Sex", candidato.Sexo))
                    .ToString()
            };

            // Joins the caller's transaction when one was given; with none, this code does not
            // group the two INSERTs.
            DapperIO.Execute(_connection, insertString, parameters, _transaction);

            return candidato;
        }

        /// <summary>
        /// candidatoFind supplies the EntityID and candidato supplies the new XML; every EntityRole
        /// row of that entity gets the same XML, whatever its role.
        /// </summary>
        public Candidato Update(Candidato candidato, Candidato candidatoFind, string SystemID = null)
        {
            if (candidato == null)
            {
                throw new ArgumentNullException("candidato");
            }

            var queryString = @"
UPDATE
	EntityRole
SET
	ConsolidatedXML = @ConsolidatedXML
WHERE
	EntityID = @EntityID
";

            var parameters = new
            {
                candidatoFind.EntityID,
                candidato.ConsolidatedXml
            };

            DapperIO.Execute(_connection, queryString, parameters, _transaction);
            return candidato;
        }

        public Candidato Search(string documento, Roles roleID, string tipoDocumento)
        {
            string join = "";

            string where = "WHERE EntityRole.RoleID = @roleID";
            if (!String.IsNullOrWhiteSpace(documento))
            {
                where = where + " AND (dbo.valores('Documento', EntityRole.ConsolidatedXML) like '%' + @documento + '%')";

                // Only the part after the first dash is matched; a value without '-' is matched whole.
                var partesDocumento = documento.Split('-');
                // @documento is bound to the reduced value, so "DNI-123" is searched as '%123%'
                // inside the Documento field.
                documento = partesDocumento.Length > 1 ? partesDocumento[1] : documento;
            }

            // Passes an empty join, so only the base joins in HaceGet apply.
            return HaceGet(where, new { documento = documento, roleID = roleID }, join);
        }

        /// <summary>
        /// The where text must begin with WHERE and is spliced into the SQL unchanged, and join is
        /// spliced in the same way.
        /// </summary>
        private Candidato HaceGet(string where, object param, string join = null)
        {
            join = join ?? "";

            // Non-date DOB text is replaced by 1800-01-01 before the cast, so one bad value does
            // not make the whole query fail; rows come back ordered by surname and then name.
            string queryString = $@"
SELECT        
 Person.Names
, Person.SurNames
, case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as DOB
, Person.DOD
, Person.Sex
, EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.ConsolidatedXML
, Act.ActID
FROM EntityRole 
INNER JOIN Person ON EntityRole.EntityID = Person.EntityID
INNER JOIN Participation ON EntityRole.EntRoleID = Participation.EntRoleID
INNER JOIN Act ON Act.ActID = Participation.ActID
{join}
{@where}
ORDER BY SurNames, Names";

            // With no match the caller receives this empty instance, not null.
            var candidato = new Candidato();

            // Hacemos la request
            var listItr = DapperIO.Query<Candidato>(_connection, queryString, param,
                                                    _transaction, true);

            // Si encontramos usuario lo copiamos sobre la instancia de la persona
            if (listItr.Count() >= 1)
            {
                // Each row overwrites the previous one, so when several rows match (one per
                // participation/act), the result holds the last row in surname, name order.
                foreach (var item in listItr)
                {
                    candidato.Names = item.Names;
                    candidato.SurNames = item.SurNames;
                    candidato.DOB = item.DOB;
                    candidato.Sexo = item.Sexo;
                    candidato.ConsolidatedXml = item.ConsolidatedXml;
                    candidato.ActID = item.ActID;
                    candidato.EntityID = item.EntityID;
                    candidato.EntRoleID = item.EntRoleID;
                }
            }

            return candidato;
        }
    }
}
