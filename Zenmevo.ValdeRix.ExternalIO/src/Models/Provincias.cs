/*
 * Translates between single-letter province codes and uppercase province names in both directions,
 * using two hand-kept static dictionaries. ToDescription maps a code to its name and ToCode maps a
 * name back, so the two tables must stay exact inverses: an entry added to one has to be added to
 * the other, or a round trip breaks. Both are built once when the class is first used and are
 * shared by every caller.
 */
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class Provincias
    {
        public enum Code
        {
            A,
            B,
            C,
            D,
            E,
            F,
            G,
            H,
            J,
            K,
            L,
            M,
            N,
            P,
            Q,
            R,
            S,
            T,
            U,
            V,
            W,
            X,
            Y,
            Z
        }

        public static readonly Dictionary<Code, string> ToDescription = new Dictionary<Code, string>
        {
            {Code.A, "SALTA"},
            {Code.B, "BUENOS AIRES"},
            {Code.C, "CAPITAL FEDERAL"},
            {Code.D, "SAN LUIS"},
            {Code.E, "ENTRE RÍOS"},
            {Code.F, "LA RIOJA"},
            {Code.G, "SANTIAGO DEL ESTERO"},
            {Code.H, "CHACO"},
            {Code.J, "SAN JUAN"},
            {Code.K, "CATAMARCA"},
            {Code.L, "LA PAMPA"},
            {Code.M, "MENDOZA"},
            {Code.N, "MISIONES"},
            {Code.P, "FORMOSA"},
            {Code.Q, "NEUQUÉN"},
            {Code.R, "RIO NEGRO"},
            {Code.S, "SANTA FE"},
            {Code.T, "TUCUMÁN"},
            {Code.U, "CHUBUT"},
            {Code.V, "TIERRA DEL FUEGO"},
            {Code.W, "CORRIENTES"},
            {Code.X, "CORDOBA"},
            {Code.Y, "JUJUY"},
            {Code.Z, "SANTA CRUZ"}
        };

        /// <summary>
        /// Keys use the default case-sensitive comparer and match exact spellings, with accents on
        /// some names (ENTRE RÍOS, NEUQUÉN, TUCUMÁN) but not on others (RIO NEGRO, CORDOBA). A
        /// lowercase or differently accented name is not found, and the indexer then throws
        /// KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, Code> ToCode = new Dictionary<string, Code>
        {
            {"SALTA", Code.A},
            {"BUENOS AIRES", Code.B},
            {"CAPITAL FEDERAL", Code.C},
            {"SAN LUIS", Code.D},
            {"ENTRE RÍOS", Code.E},
            {"LA RIOJA", Code.F},
            {"SANTIAGO DEL ESTERO", Code.G},
            {"CHACO", Code.H},
            {"SAN JUAN", Code.J},
            {"CATAMARCA", Code.K},
            {"LA PAMPA", Code.L},
            {"MENDOZA", Code.M},
            {"MISIONES", Code.N},
            {"FORMOSA", Code.P},
            {"NEUQUÉN", Code.Q},
            {"RIO NEGRO", Code.R},
            {"SANTA FE", Code.S},
            {"TUCUMÁN", Code.T},
            {"CHUBUT", Code.U},
            {"TIERRA DEL FUEGO", Code.V},
            {"CORRIENTES", Code.W},
            {"CORDOBA", Code.X},
            {"JUJUY", Code.Y},
            {"SANTA CRUZ", Code.Z}
        };
    }
}
