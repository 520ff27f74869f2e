/*
 * Translates document-type identifiers between SGH and Webfeel through TipoDocIO.
 * TipoEntidad.TipoDoc is the only entity type handled; any other type throws ArgumentException in
 * either direction.
 */
using static Zenmevo.ValdeRix.ExternalIO.WelreTro.TipoDocConverter;
using Zenmevo.ValdeRix.ExternalIO.Models;
using System;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    /// <summary>
    /// Clase para utilizar en la importación de datos.
    /// </summary>
    /// <seealso cref="MappingServices" />
    public class MapeoSGHService : MappingServices
    {
        public override object MapFromExternal(object externalId, TipoEntidad tipo)
        {   
            if (tipo == TipoEntidad.TipoDoc)
            {
                // Unboxes to int, so a boxed long or a string throws InvalidCastException rather
                // than converting.
                return TipoDocIO.GetWebfeel((int)externalId);
            }

            throw new ArgumentException();
        }

        public override object MapToExternal(object webfeelId, TipoEntidad tipo)
        {
            if (tipo == TipoEntidad.TipoDoc)
            {
                // The Webfeel side is expected as a string, so any other boxed type throws
                // InvalidCastException.
                return TipoDocIO.GetSGH((string)webfeelId);
            }
            
            throw new ArgumentException();
        }
    }
}
