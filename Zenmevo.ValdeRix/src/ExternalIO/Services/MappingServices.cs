/*
 * Abstract contract for translating identifiers in both directions between an external system and
 * Webfeel, per entity type. TipoDoc is the only type defined.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class MappingServices
    {
        public abstract object MapFromExternal(object externalId, TipoEntidad tipo);
        public abstract object MapToExternal(object webfeelId, TipoEntidad tipo);

        public enum TipoEntidad
        {
            TipoDoc
        }
    }

}
