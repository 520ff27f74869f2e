using System;

namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    /// <summary>
    /// Definición: Modelo utilizado por IO para obtener el valor de la prestación en base a diferentes parámetros.
    /// </summary>
    class FactValorParamsSGHDTO
    {
        /// <summary>
        /// Parameters for the SGH billing value lookup. Codes and percentages are decimal to match
        /// the source numeric types.
        /// </summary>
        public decimal p_obra_social { get; set; } // código de la obra social
        public string p_plan { get; set; } // Plan del paciente en caso de que la prestación esté mayorizada por plan
        public string p_prestacion_medicamento { get; set; } // Código de nomenclador de la prestación. [key del SGH]
        public Decimal p_codigo { get; set; } // Código de la prestación [key del SGH]
        public Decimal p_subcodigo { get; set; } // subcódigo de nomenclador de la prestación. FIS
        /// <summary>
        /// The value is looked up as of this date, so the same service can price differently on
        /// different dates.
        /// </summary>
        public DateTime p_fecha_valor { get; set; } // fecha con la que checkea el valor de la prestación
        public string p_tipo_contrato { get; set; } // tipo de contrato del profesional. El del SGH 
        public Decimal p_tipo_profesional { get; set; } // tipo al que el profesional está afiliado en la Obra Social
        public Decimal p_modalidad_paciente { get; set; } // puede ser cuota o prepago
        /// <summary>
        /// The patient discount, surcharge and affiliation percentage are separate inputs, each
        /// passed as its own value.
        /// </summary>
        public Decimal p_porc_desc_paciente { get; set; } // descuento del paciente
        public Decimal p_porc_rec_paciente { get; set; } // recargo del paciente
        public Decimal p_porc_afil_paciente { get; set; } // Nuevo por cobertura de afiliación por porcentaje.
        public Decimal p_monto_afil_paciente { get; set; } // por cobertura de afiliación/monto


    }
}
