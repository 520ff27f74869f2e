using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Prestación
    /// Es un EntityRole particular que funciona como si la prestación fuera el servicio de la agenda
    /// EntityID está ligado a Sede
    /// </summary>
    public class Prestacion
    {
        /// <summary>
        /// The cached slot count. It is set either by parsing XMLData or directly through Slots.
        /// </summary>
        private XDocument _xmlData;
        private int? _slots;

        public string EntityID { get; set; }

        public int Code { get; set; }

        public string Description { get; set; }
        [JsonIgnore]
        public XDocument XMLData { get => _xmlData;
            set
            {
                _xmlData = value;
                if (_xmlData != null)
                {
                    // When the node is missing or not an integer, the previous slot value is kept
                    // rather than being reset. For example,
                    // "<atributos><slots>3</slots></atributos>" gives 3.
                    if (int.TryParse(_xmlData.XPathSelectElement("/atributos/slots")?.Value, out var i))
                        _slots = i;
                }
            }
        }

        public string Mnemotecnico { get; set; }

        /// <summary>
        /// Setting Slots after XMLData overrides the value parsed from the XML. Setting XMLData
        /// afterwards overwrites Slots again if it parses.
        /// </summary>
        public int? Slots { get => _slots;
            set => _slots = value;
        }

        #region Métodos
        /// <summary>
        /// This builds its output from the argument, not from this instance. Code becomes
        /// EntRoleID.
        /// </summary>
        public EntityRole ToProxyEntityRole(Prestacion prestacion)
        {
            // Forma de usar estructuras que ya existen
            return new EntityRole
            {
                EntityID = prestacion.EntityID,
                EntRoleID = prestacion.Code,
                Description = prestacion.Description
            };
        }
        #endregion
    }
}
