/*
 * An Order subtype that adds no data; its constructor only sets Type to OrderType.Certificado.
 */
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Models.Models
{
    public class Certificado : Order
    {
        public Certificado()
        {
            Type = OrderType.Certificado;
        }
    }
}
