/*
 * Plain data model that extends Material with prescription-level fields. Amount is kept as a
 * decimal Quantity with its Units string. Coded values are held as flat groups of string
 * properties that share a prefix, not as nested objects. Catalog-style keys such as COD_ITEM,
 * COD_LABORATORIO and TROQUEL are also present here. Apart from its base class, it has no logic
 * and no validation.
 */
namespace Zenmevo.Webfeel.Models
{
    public class Medicament : Material
    {
        public decimal Quantity { get; set; }
        public string Units { get; set; }
        public string Route { get; set; }
        public string Observation { get; set; }
        public string ActIDInit { get; set; }
        public string ActIDEnd { get; set; }
        public int? EntRoleID { get; set; }
        /// <summary>
        /// Dates are kept as raw strings, and nothing here parses or checks them.
        /// </summary>
        public string FromDate { get; set; }
        public string ToDate { get; set; }

        /// <summary>
        /// Each prefixed group spreads one coded value across class code, value and description
        /// strings.
        /// </summary>
        public string CE_ClassCode { get; set; }
        public string CE_CodeValue { get; set; }
        public string CE_CodeDescription { get; set; }

        public string ExtCode_ClassCode { get; set; }
        public string ExtCode_CodeValue { get; set; }
        public string ExtCode_CodeDescription { get; set; }

        public string COD_LABORATORIO { get; set; }
        public string COD_ITEM { get; set; }
        public string CD_MONODROGA { get; set; }
        public string COD_BARRA { get; set; }
        public string TROQUEL { get; set; }
        /// <summary>
        /// Nullable, so "not set" is different from any numeric state.
        /// </summary>
        public int? State { get; set; }

        public string Duration { get; set; }
        public byte? Adherence { get; set; }
        public string CauseNoAdherence { get; set; }
        public string RouteID { get; set; }

        /// <summary>
        /// This group has a fourth member, Indicaciones_CodeD, beyond the class, value and
        /// description trio.
        /// </summary>
        public string Indicaciones_ClassCode { get; set; }
        public string Indicaciones_CodeValue { get; set; }
        public string Indicaciones_CodeDescription { get; set; }
        public string Indicaciones_CodeD { get; set; }

        /// <summary>
        /// Prescribed amount and container, kept apart from Quantity and Units.
        /// </summary>
        public int? RecetarCantidad { get; set; }
        public string RecetarEnvase { get; set; }

        public string PrincipioAct_Code { get; set; }
        public string PrincipioAct_Descr { get; set; }

        public string AccFarmacologica { get; set; }

    }
}
