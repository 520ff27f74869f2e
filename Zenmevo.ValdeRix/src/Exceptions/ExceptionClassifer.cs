/*
 * Turns an exception into a result with an HTTP-style status, a code string and a message.
 * Clasificarv2 asks ClasificarCode for a numeric code, looks up its text with DescriptionError,
 * then picks a one-letter prefix from the exception's own type; codigo is that prefix followed by
 * the number. ClasificarCode tests the exception itself only for SqlException. Otherwise it looks
 * at the direct InnerException, and in one case at the outer message.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Exceptions
{
    public static class ExceptionClassifer
    {
        /// <summary>
        /// Shape returned by Clasificarv2. statusCode is 500 or 400, and codigo is a letter prefix
        /// followed by the numeric code.
        /// </summary>
        public class ExceptionResult
        {
            public int statusCode { get; set; }
            public string codigo { get; set; }
            public string mensaje { get; set; }
        }

        /// <summary>
        /// Example: a TasyException wrapping a TaskCanceledException gives statusCode 500, codigo
        /// T20251001 and mensaje T20251001 Error de conexión. An OtrServicio, or any other type not
        /// tested below, keeps prefix U and gets the generic support message.
        /// </summary>
        public static ExceptionResult Clasificarv2(Exception exception)
        {
            var template = "U";
            // The code and description are computed before the null check; ClasificarCode handles
            // null by returning 20252004.
            var error = ClasificarCode(exception);
            string descripcion = DescriptionError(error);

            // default
            if (exception == null)
            {
                template = "U";
                return new ExceptionResult()
                {
                    statusCode = 500,
                    codigo = template + error,
                    mensaje = $"{template}{error} {descripcion}",
                };
            }

            // errores de negocio
            if (exception is TasyException)
            {
                template = "T";
                return new ExceptionResult()
                {
                    statusCode = 500,
                    codigo = template + error,
                    mensaje = $"{template}{error} {descripcion}",
                };
            }

            if (exception is IntuitException)
            {
                template = "I";
                return new ExceptionResult()
                {
                    statusCode = 500,
                    codigo = template + error,
                    mensaje = $"{template}{error} {descripcion}",
                };
            }

            if (exception is FenrolorException)
            {
                template = "O";
                return new ExceptionResult()
                {
                    statusCode = 500,
                    codigo = template + error,
                    mensaje = $"{template}{error}  {descripcion}",
                };

            }

            // BusinessException also uses prefix I, like IntuitException. Only statusCode 400 and
            // the exception's own Message tell the two apart, and descripcion is not used in this
            // branch.
            if (exception is BusinessException)
            {
                template = "I";
                return new ExceptionResult()
                {
                    statusCode = 400,
                    codigo = template + error,
                    mensaje = $"{template}{error}  {exception.Message}",
                };
            }

            return new ExceptionResult()
            {
                statusCode = 500,
                codigo = template + error,
                mensaje = $"{template}{error} Ha ocurrido un error inesperado. Contacte soporte.",
            };
        }

        public static int ClasificarCode(Exception exception)
        {
            if (exception == null)
                return 20252004;

            // Every SqlException maps to 20251001 whatever its message; both message checks return
            // the same value as the fallback.
            if (exception is SqlException sqlEx)
            {
                // Tiempo de espera agotado (timeout)
                if (sqlEx.Message.Contains("Timeout expired"))
                {
                    return 20251001;
                }

                // Problemas de red o conexión
                if (sqlEx.Message.Contains("transport-level error"))
                    return 20251001;

                return 20251001;
            }

            // Problema de conexión de red
            if (exception.InnerException is System.Net.Http.HttpRequestException &&
                exception.Message.Contains("actively refused"))
            {
                return 20251001;
            }

            // Request cancelado por timeout del servicio externo
            if (exception.InnerException is TaskCanceledException)
            {
                return 20251001;
            }


            // Error al subir archivo
            if (exception.InnerException is IOException)
            {
                return 20251003;
            }

            // Error interno
            if (exception.InnerException is NullReferenceException)
            {
                return 20251003;
            }

            // Error interno
            if (exception.InnerException is System.Runtime.InteropServices.ExternalException)
            {
                return 20251003;
            }


            // With no InnerException none of these checks match, so anything other than a
            // SqlException ends as 20252004.
            if (exception.InnerException is BusinessException)
            {
                return 20251005;
            }
            return 20252004; // Error desconocido
        }
        /// <summary>
        /// Maps a numeric code to its Spanish description. A code without a case, such as 20251003
        /// or 20251005, yields Error no definido.
        /// </summary>
        public static string DescriptionError(int codigo)
        {
            switch (codigo)
            {
                case 20251001:
                    return "Error de conexión.";
                case 20252002:
                    return "Error en subida del archivo.";
                case 20252003:
                    return "Error interno.";
                case 20252004:
                    return "Error desconocido.";
                default:
                    return "Error no definido.";
            }
        }
    }
}
