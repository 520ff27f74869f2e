/*
 * Pulls the value after an MP prefix out of a slash-separated string. It returns (value, true)
 * when such a segment is found and (null, false) otherwise.
 */
using System;
using System.Linq;

namespace Zenmevo.ValdeRix.Util
{
    public static class MatriculaHelper
    {
        public static (string matriculaProvincial, bool provincial) TryGetMatriculaProvincial(string matriculaOriginal)
        {
            if (string.IsNullOrWhiteSpace(matriculaOriginal))
            {
                return (null, false);
            }

            // The MN prefix attaches to the first segment, so only a segment after a slash can
            // match: "1234 / MP 5678" splits into "MN 1234" and "MP 5678", giving ("5678", true).
            var lstContenido = $"MN {matriculaOriginal}".Split('/').Select(x => x.Trim());
            if (lstContenido.Count() > 1)
            {
                var strMatricula = lstContenido.FirstOrDefault(x => x.StartsWith("MP", StringComparison.OrdinalIgnoreCase));

                // A bare "MP" is two characters long, so it is rejected here.
                if ((strMatricula != null) && (strMatricula.Length > 2))
                {
                    return (strMatricula.Substring(2).Trim(), true);
                }
            }

            return (null, false);
        }
    }
}
