using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.Services
{
    /// <summary>
    /// Counterpart of PersonRoleService.ConvertToRole for the roles that are not persons.
    /// </summary>
    public static class EntityRoleService
    {
        /// <summary>
        /// Gives the concrete model of the role (Sede, Empresa, Cobertura...), with its XML
        /// parsed; roles without a model of their own are returned as they are.
        /// </summary>
        public static IEntityRole ConvertToRole(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            switch ((Roles)entityRole.RoleID)
            {
                case Roles.Sede:
                    return AppConfig.Mappers.Sede(entityRole);

                case Roles.Empresa:
                    return AppConfig.Mappers.Empresa(entityRole);

                case Roles.Prestador:
                    return AppConfig.Mappers.Prestador(entityRole);

                case Roles.Especialidad:
                    return AppConfig.Mappers.Especialidad(entityRole);

                case Roles.Cobertura:
                    return AppConfig.Mappers.Cobertura(entityRole);

                case Roles.Plan:
                    return AppConfig.Mappers.Plan(entityRole);

                case Roles.SistemaExterno:
                    return AppConfig.Mappers.SistemaExterno(entityRole);

                default:
                    return entityRole;
            }
        }
    }
}
