using System;
using System.ComponentModel;
using System.Reflection;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Extensiones para trabajar con los enums de auditoría.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Obtiene la descripción de un enum usando el atributo Description.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            // Looks up the field by the enum's name. Combined flag values or undefined numbers
            // have no matching field, so the name or number text is returned instead.
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            // Falls back to the enum name when no Description attribute exists.
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>
        /// Obtiene la descripción del evento a partir de su valor numérico.
        /// </summary>
        public static string GetEventoDescripcion(int eventoId)
        {
            // The IsDefined check guards against casting unknown numbers, e.g. an event code
            // removed from the enum.
            if (Enum.IsDefined(typeof(EEventoAuditoria), eventoId))
            {
                return ((EEventoAuditoria)eventoId).GetDescription();
            }
            // Unknown codes still render, e.g. 99 gives "Evento 99", so historical records keep a
            // readable label.
            return $"Evento {eventoId}";
        }

        /// <summary>
        /// Obtiene la descripción del tipo de flujo a partir de su valor numérico.
        /// </summary>
        public static string GetTipoFlujoDescripcion(int tipoFlujoId)
        {
            // Same guard as for events, for stored flow-type numbers.
            if (Enum.IsDefined(typeof(ETipoFlujo), tipoFlujoId))
            {
                return ((ETipoFlujo)tipoFlujoId).GetDescription();
            }
            // For example, 7 when undefined renders as "Flujo 7".
            return $"Flujo {tipoFlujoId}";
        }
    }
}
