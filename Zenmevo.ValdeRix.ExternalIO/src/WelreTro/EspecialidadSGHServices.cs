/*
 * Reads a specialty record by external ID from a company's external database and returns its
 * homologated specialty text trimmed, or null when there is no connection, no record or no value.
 */
using Zenmevo.Webfeel.Models;
using System;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.ValdeRix.Services;
using System.Transactions;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class EspecialidadSGHServices
    {
        /// <summary>
        /// The factory supplies a connection to the external database for a given company.
        /// </summary>
        readonly WelreTroExtIOFactory welreTroExtIOFactory = new WelreTroExtIOFactory();

        /// <summary>
        /// The Suppress scope keeps the external query out of any ambient transaction the caller
        /// has open.
        /// </summary>
        public string GetEspecialidadHomologada(int externalID, Empresa empresa)
        {
            // sin transacción
            using (TransactionScope externalScope = new TransactionScope(TransactionScopeOption.Suppress))
            {
                // se obtienen las especialidades del exterior
                using (IDbConnection externalConnection = welreTroExtIOFactory.GetExternalConnection(empresa))
                {
                    // A company with no external connection yields null instead of an error.
                    if (externalConnection == null)
                        return null;

                    Zenmevo.ValdeRix.ExternalIO.WelreTro.EspecialidadSGHIO spio = new Zenmevo.ValdeRix.ExternalIO.WelreTro.EspecialidadSGHIO(externalConnection);
                    // The null-conditional chain returns null when the record or its
                    // especialidad_homo field is missing; otherwise surrounding whitespace is
                    // trimmed.
                    return spio.Get(externalID)?.especialidad_homo?.Trim();
                }
            }
        }
    }
}
