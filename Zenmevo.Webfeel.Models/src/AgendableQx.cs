/*
 * Carries a person in the AgendableQx role: registration numbers set directly, stamp and contact
 * data, specialty, and nullable expiry dates. Equality and hashing add the national and provincial
 * registration numbers to the PersonRole comparison.
 */
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    using System;
    using System.Collections.Generic;

    using Zenmevo.Webfeel.Models.Entities;

    public class AgendableQx : PersonRole
    {
        public AgendableQx() : base(Enums.Roles.AgendableQx)
        {
        }

        public string MatriculaNacionalNro { get; set; }
        public string MatriculaProvincialNro { get; set; }
        public DateTime? Availability { get; set; }
        public string StampSignature { get; set; }
        public string StampName { get; set; }
        public string StampTitle { get; set; }
        public string Photo { get; set; }

        public string Email { get; set; }

        public DateTime? FechaVencimientoPolizaMalaPraxis { get; set; }

        public DateTime? FechaVencimientoInscripcionSSS { get; set; }
        public string Especialidad { get; set; }


        // DATOS CONSOLIDADOS
        public string Celular { get; set; }

        /// <summary>
        /// Any object that is not an AgendableQx, or null, becomes null for the typed overload and
        /// so compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as AgendableQx);
        }

        public bool Equals(AgendableQx other)
        {
            // Requires the base PersonRole fields to match as well as both registration numbers;
            // string == treats two nulls as equal.
            return other != null &&
                   base.Equals(other) &&
                   this.MatriculaNacionalNro == other.MatriculaNacionalNro &&
                   this.MatriculaProvincialNro == other.MatriculaProvincialNro;
        }

        /// <summary>
        /// Seeds with a constant, folds in the base hash, then each non-null registration number;
        /// null numbers leave the hash unchanged, keeping it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -150172617;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = this.MatriculaNacionalNro != null ? hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.MatriculaNacionalNro) : hashCode;
            hashCode = this.MatriculaProvincialNro != null ? hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.MatriculaProvincialNro) : hashCode;
            return hashCode;
        }
    }

}
