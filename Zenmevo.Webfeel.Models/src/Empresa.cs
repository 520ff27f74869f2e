/*
 * Company in the Empresa role with connection data, legal details, address and a list of sites.
 */
namespace Zenmevo.Webfeel.Models
{
    using System.Collections.Generic;

    using Zenmevo.Webfeel.Models.Entities;

    // Empresa.cs
    public class Empresa : EntityRole
    {
        public Empresa() : base(Enums.Roles.Empresa){
            // Starts with an empty site list so callers can add without a null check.
            this.Sedes = new List<Sede>();
        }

        /// <summary>
        /// True only when ConnectionString has non-whitespace text.
        /// </summary>
        public bool TieneConnectionString => !string.IsNullOrWhiteSpace(this.ConnectionString);
        public string ConnectionString { get; set; }

        public string BD { get; set; }
        public string RazonSocial { get; set; }

        public string CUIT { get; set; }

        public Domicilio Domicilio { get; set; }


        public List<Sede> Sedes { get; set; }
    }
}
