/*
 * Carries one GenericIdentifier, which RecetaExternalServices receives alongside the uploaded
 * file.
 */
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class ExternalReceta
    {

        public GenericIdentifier Identificador { get; set; }
    }
}
