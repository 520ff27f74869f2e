/*
 * Carries one Farmalink request: an act ID, a diabetic flag, a prescription number, the
 * medicaments and an optional site ID.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models.DTOs {
    public class FarmalinkDTO {
        public String ActID { get; set; }
        public Boolean EsDiabeticos { get; set; }
        public String NroReceta { get; set; }
        public IEnumerable<String> Medicaments { get; set; }
        public Int32? IdSede { get; set; }
    }
}
