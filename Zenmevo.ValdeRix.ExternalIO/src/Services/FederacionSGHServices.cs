/*
 * Links a Webfeel patient to the patients of one or more SGH companies by storing each SGH
 * clinical-history number as the ExternalID in an XML relation record. HaceFederacionAlImportar
 * reads the patient's existing company relations once. It then inserts a relation for each company
 * that has none. Where a relation already exists, it compares the stored number with the incoming
 * one and only logs a mismatch without changing the record. All reads and inserts run on the
 * connection and optional transaction given to the constructor, so a caller's transaction covers
 * the inserts.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public class FederacionSGHServices
    {
        protected IDbConnection _webfeelConnection;
        protected IDbTransaction _transaction;

        public FederacionSGHServices(IDbConnection webfeelConnection, IDbTransaction transaction = null)
        {
            _webfeelConnection = webfeelConnection;
            _transaction = transaction;
        }

        // Relacionar un paciente de Webfeel con un paciente SGH a través de sus External ids
        public void HaceFederacionAlImportar(Paciente paciente, IEnumerable<PacienteSGH> pacientesSGH)
        {
            var entityRelationIO = new EntityRelationIO(_webfeelConnection, _transaction);
            // Obtengo todas las relaciones que hay de SGH con roles 995(externals) del paciente Webfeel.
            IEnumerable<Zenmevo.Webfeel.Models.EntityRelation> sghRelations = entityRelationIO.Get(null, (int)Roles.Empresa, paciente.EntityID, (int)Roles.Paciente, EntityRelationIO.GetRelationType(Roles.Paciente, Roles.Empresa), DateTime.Now, DateTime.Now);
            foreach (PacienteSGH pacienteSGH in pacientesSGH)
            {
                string xml = $"<EntityRelation><ExternalID>{pacienteSGH.historia_clinica}</ExternalID></EntityRelation>";

                // Matches on the company entity, taking the first relation if several exist for
                // that company.
                var sghRelation = sghRelations.Where(e => e.EntityID == pacienteSGH.EmpresaID).FirstOrDefault();
                if (sghRelation == null)
                {
                    entityRelationIO.Insert(new Zenmevo.Webfeel.Models.EntityRelation
                    {
                        EntityID = pacienteSGH.EmpresaID,
                        RolID = (int)Roles.Empresa,
                        EntityRelatedID = paciente.EntityID,
                        RolRelatedID = (int)Roles.Paciente,
                        RelationType = EntityRelationIO.GetRelationType(Roles.Paciente, Roles.Empresa),
                        XMLData = xml
                    });
                    // A new relation needs no history check, so the loop moves on.
                    continue;
                }

                // Por ahora los pacientes vienen de a uno de cada sede.
                // Checkeo que la relación que de 995 a 10 tenga el mismo HC_ID.
                Regex xmlRegex = new Regex(@"<EntityRelation><ExternalID>(.*)<\/ExternalID></EntityRelation>");
                // Match searches anywhere in XMLData; if the stored XML has any other shape, the
                // whole import call stops with an exception.
                Match match = xmlRegex.Match(sghRelation.XMLData);
                if (!match.Success)
                {
                    throw new Exception("Error en el XML");
                }
                // Compared as text. For example, a stored value of 123 against historia_clinica
                // 124 writes an error log entry, but the stored relation keeps 123.
                if (match.Groups[1].Value != pacienteSGH.historia_clinica.ToString())
                {
                    ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                    _log.Error("Hubo un cambio en la HC. Era " + match.Groups[1].Value + " y cambió a " + pacienteSGH.historia_clinica.ToString() + ".Instancia: " + pacienteSGH.EmpresaID + $"EntityRoleID: {paciente.EntRoleID}");
                }
            }
        }
    }
}
