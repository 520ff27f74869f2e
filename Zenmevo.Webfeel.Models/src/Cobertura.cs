/*
 * Coverage entity in the Cobertura role with plans, billing settings and flags. The two
 * description properties are computed from their enums, with empty setters so that assigning them,
 * as a deserializer might, changes nothing.
 */
namespace Zenmevo.Webfeel.Models
{ 
    using Zenmevo.Webfeel.Models.Entities;

    using System.Collections.Generic;

    // Cobertura.cs
    public class Cobertura : EntityRole
    {
        public IEnumerable<Plan> Planes { get; set; }
        public Enums.EsGravado? EsGravado { get; set; }
        public Enums.TipoFacturacion? TipoFacturacion { get; set; }

        public string RazonSocial { get; set; }
        public string Direccion { get; set; }
        public string Cuit { get; set; }
        public string Telefono { get; set; }
        public string Provincia { get; set; }
        public bool UsaToken { get; set; }
        public bool UsaPad { get; set; }
        
        public bool EsCopago { get; set; }
        public bool TieneExcepcion { get; set; }

        /// <summary>
        /// Maps Ambos to "Ambas", Exento and Gravado to their names, and null or any other value to
        /// null; the empty setter discards writes.
        /// </summary>
        public string EsGravadoDesc { 
            get {
                return EsGravado == Enums.EsGravado.Ambos ? "Ambas" :
                        EsGravado == Enums.EsGravado.Exento ? "Exento" :
                        EsGravado == Enums.EsGravado.Gravado ? "Gravado" : null;
            }
            set { }
        }

        public string TipoFacturacionDesc
        {
            get
            {
                // Inmediata and Diferida read as their names; null or any other value yields null.
                // Writes are ignored.
                return TipoFacturacion == Enums.TipoFacturacion.Inmediata ? "Inmediata":
                        TipoFacturacion == Enums.TipoFacturacion.Diferida ? "Diferida" : null;
            }
            set { }
        }
        /// <summary>
        /// Nullable, so null means no maximum is set.
        /// </summary>
        public int? CantMaxMedicamentosReceta { get; set; }

        public Cobertura() : base(Enums.Roles.Cobertura)
        {
        } 

    }
    

}
