/*
 * Helpers for telling SGH databases apart: one maps a connection string to a fixed instance GUID
 * by a name fragment, the other reports whether a company lacks a connection string.
 */
using System;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class Util
    {

        public static string GetInstanciaFromConnectionString(string connectionString)
        {

            string instanciaID = null;

            // Checks are case-insensitive substring matches tried in the order bzt, cds, ssi; the
            // first hit wins, and no match leaves null.
            if (connectionString.ToLower().IndexOf("sgh_bzt") >= 0)
            {
                instanciaID = "57879DFE-591D-4D52-8E9C-7D82202FB8FF";

            }
            else if (connectionString.ToLower().IndexOf("sgh_cds") >= 0)
            {
                instanciaID = "1E2082FA-8EB5-4984-9EB1-6FA318F59667";
            }
            else if (connectionString.ToLower().IndexOf("sgh_ssi") >= 0)
            {
                instanciaID = "D47280E2-4C1F-463E-ADC9-87F350910BBF";
            }

            return instanciaID;
        }

        /// <summary>
        /// True means the company is null or its string is null, empty or whitespace, which callers
        /// treat as a reason to stop.
        /// </summary>
        public static bool CheckConnectionString(Empresa empresa)
        {
            return string.IsNullOrWhiteSpace(empresa?.ConnectionString);
        }
    }
}
