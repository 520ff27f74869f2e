/*
 * An EntityRole built with Roles.Prestador that adds a RazonSocial string and a HasConnectivity
 * flag defaulting to false.
 */
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    public class Prestador : EntityRole
    {
        public Prestador() : base(Roles.Prestador)
        {
        }
        public string RazonSocial { get; set; }
        public bool HasConnectivity { get; set; }
    }
}
