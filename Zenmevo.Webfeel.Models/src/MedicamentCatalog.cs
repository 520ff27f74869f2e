/*
 * Flat, logic-free row model for a medicament catalog entry. Almost every column is a string,
 * including dates, prices, flags and counts such as FECHA_PROCESO, PRECIO_VENTA, ACTIVO and
 * CTD_FRACCIONABLE. Callers must parse and interpret those values themselves. The only numeric
 * members are mfid and the nullable tipoventa.
 */
namespace Zenmevo.Webfeel.Models
{
    public class MedicamentCatalog
    {
        public string MANUAL_FARM { get; set; }
        public string COD_ITEM { get; set; }
        public string FECHA_PROCESO { get; set; }
        public string TIPO_ITEM { get; set; }
        public string LABORATORIO_MARCA { get; set; }
        public string COD_LABORATORIO { get; set; }
        public string PRODUCTO_COMERCIAL { get; set; }
        public string PRESENTACION { get; set; }
        public string PRINCIPIO_ACTIVO { get; set; }
        public string VIA_ADMINISTRACION { get; set; }
        public string FORMA_PRESENTACION { get; set; }
        public string POTENCIA { get; set; }
        public string UNIDAD_POTENCIA { get; set; }
        public string UNIDAD_MEDIDA { get; set; }
        public string TAMANO_PRES { get; set; }
        public string ACC_FARMACOLOGICA { get; set; }
        public string EXENTO_IVA { get; set; }
        public string TROQUEL { get; set; }
        public string COD_BARRA { get; set; }
        public string COBERTURA_SIFAR { get; set; }
        public string CTD_FRACCIONABLE { get; set; }
        public string REQ_REFRIGERACION { get; set; }
        /// <summary>
        /// A string, so no decimal formatting or culture rules are applied here.
        /// </summary>
        public string PRECIO_VENTA { get; set; }
        public string FECHA_VIGENCIA { get; set; }
        public string ACTIVO { get; set; }
        public string FECHA_LAST_UPDATE { get; set; }
        public string ACTUALIZADO_POR { get; set; }
        /// <summary>
        /// This is the only non-nullable numeric column, and it defaults to 0 when not supplied.
        /// </summary>
        public int mfid { get; set; }
        public string CD_MONODROGA { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays null instead of becoming 0.
        /// </summary>
        public int? tipoventa { get; set; }
        public string obs { get; set; }
        public string Description { get; set; }
    }
}
