/*
 * Carries the Farmalink login, organisation identifiers and entity code as plain settable
 * properties.
 */
using System;

namespace Zenmevo.NoPos.Models.DTOs {
    public class FarmalinkConfig {
        public String Username { get; set; }
        public String Password { get; set; }
        public Int32 IdOrg { get; set; }
        public String TipoOrg { get; set; }
        public Int32 CodEntidad { get; set; }
    }
}
