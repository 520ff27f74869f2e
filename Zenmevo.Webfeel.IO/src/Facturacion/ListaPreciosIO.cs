/*
 * Reads price lists and costs tied to a plan from the EntityRelation and EntityRole tables. The
 * role ids 34 and 38 are placed into the SQL text with string.Format, while entity ids and dates
 * go in as parameters. GetByPlan returns the related list roles over a date range, and two methods
 * read the plan's relation XML. The cost methods pull /contrato/costo from the relation between a
 * list and a service, either deriving the list from the plan or taking it directly.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zenmevo.Webfeel.Models.Facturacion;

namespace Zenmevo.Webfeel.IO.Facturacion
{
    public class ListaPreciosIO : EntityRoleIO<ListaPrecios>
    {

        public ListaPreciosIO(IDbConnection connection, IDbTransaction transaction=null)
            : base(connection, transaction)
        { }

        /// <summary>
        /// Permite obtener el Array de los precios dependiendo del plan EntityID, la fecha desde y la fecha hasta.
        /// </summary>
        /// <param name="PlanEntityID">Plan Entity ID</param>
        /// <param name="fechaDesde"></param>
        /// <param name="fechaHasta"></param>
        /// <param name="campo"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public IEnumerable<ListaPrecios> GetByPlan(string PlanEntityID, System.DateTime fechaDesde, System.DateTime fechaHasta, string campo = "DESCRIPCION", IDbTransaction transaction = null)
        {
            // Any literal brace added to this SQL must be doubled, because string.Format treats {
            // and } as placeholders.
            string consulta = string.Format
            (@"
SELECT        
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
, EntityRole.ConsolidatedXML
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, dbo.valores(@campo, EntityRole.ConsolidatedXML) as Description

FROM EntityRelation
INNER JOIN EntityRole ON 
EntityRelation.EntityRelatedID = EntityRole.EntityID
WHERE EntityRelation.RolID = {0}
AND EntityRelation.RolRelatedID = {1}
AND EntityRelation.EntityID = @PlanEntityID
AND @fechaHasta >= EntityRelation.DateFrom AND (EntityRelation.DateTo IS NULL OR @fechaDesde <= EntityRelation.DateTo)", 34, 38);
            // Only the transaction argument is passed, so without one the query runs with no
            // transaction even when the instance holds one.
            return DapperIO.Query<ListaPrecios>(_connection, consulta,
                new { PlanEntityID, fechaDesde, fechaHasta, campo }, transaction);
        }

        public int GetPercentCopago(string planEntityID)
        {
             // If several relation rows match, the assignment to @ArchivoXML keeps just one of
             // them. If none match, it stays NULL and so does the copago value.
             string consulta = string.Format
             (@"
DECLARE @ArchivoXML xml;
DECLARE @PorcentajeCopago int;

SELECT @ArchivoXML = CONVERT(XML, XMLData) 
	FROM EntityRelation
	WHERE EntityID = @PlanEntityID
	and RolID = {0}
	and RolRelatedID = {1}

SET @PorcentajeCopago = @ArchivoXML.value('(/convenio/item/copago)[1]', 'int')
SELECT @PorcentajeCopago as Copago
", 34, 38);

            // Runs on the connection with the transaction given to this instance.
            var result = DapperIO.Query<int?>(_connection, consulta,
                new { planEntityID }, _transaction).SingleOrDefault();

            // Null means there is no matching relation or no copago node in the XML, and both
            // cases read as 0 percent.
            if (result != null)
                return result.Value;

            return 0;
        }

        public string GetXmlDataLista(string planEntityID)
        {
            string consulta = string.Format
            (@"
SELECT XMLData
	FROM EntityRelation
	WHERE EntityID = @PlanEntityID
	and RolID = {0}
	and RolRelatedID = {1}
", 34, 38);

            // SingleOrDefault yields null when no relation row exists and throws when more than
            // one does.
            return DapperIO.Query<string>(_connection, consulta,
                new { planEntityID }, _transaction).SingleOrDefault();
        }

        public decimal GetCostoByPlan(string PlanEntityID, string PrestacionEntityID)
        {

            // Runs in two steps. First, TOP 1 picks one price list related to the plan. Then the
            // relation from that list to the service supplies the XML, whose cost is read as int,
            // so the decimal result has no fractional part.
            string consulta = string.Format
                (
                @"
DECLARE @ArchivoXML xml;
DECLARE @PrestacionCosto int;
DECLARE @ListaEntityID varchar(255);

SELECT TOP 1 @ListaEntityID = EntityRelatedID
	FROM EntityRelation
	WHERE EntityID = @PlanEntityID
	and RolID = {0}
	and RolRelatedID = {1}

SELECT @ArchivoXML = CONVERT(XML, XMLData) 
	FROM EntityRelation 
	WHERE EntityID = @ListaEntityID
	and EntityRelatedID = @PrestacionEntityID
	and RolID = {2}
	and RolRelatedID is null

SET @PrestacionCosto = @ArchivoXML.value('(/contrato/costo)[1]', 'int')
SELECT @PrestacionCosto as CostoPrestacion",
 34, 38, 38
                );

            return DapperIO.Query<decimal>(_connection, consulta,
                new { PlanEntityID, PrestacionEntityID }, _transaction).SingleOrDefault();
        }

        public decimal GetCostoByLista(string listaPrecios, string prestacionEntityID)
        {

            string consulta = string.Format(
                @"
DECLARE @ArchivoXML xml;
DECLARE @PrestacionCosto int;
DECLARE @ListaEntityID varchar(255);

SELECT @ArchivoXML = CONVERT(XML, XMLData) 
	FROM EntityRelation 
	WHERE EntityID = @listaPrecios
	and EntityRelatedID = @PrestacionEntityID
	and RolID = {0}
	and RolRelatedID is null

SET @PrestacionCosto = @ArchivoXML.value('(/contrato/costo)[1]', 'int')
SELECT @PrestacionCosto as CostoPrestacion", 38);

            // Performs the same lookup as the second step of GetCostoByPlan, with the list id
            // supplied by the caller instead of derived from the plan.
            return DapperIO.Query<decimal>(_connection, consulta,
                new { PrestacionEntityID = prestacionEntityID, listaPrecios }, _transaction).SingleOrDefault();
        }
    }
}
