/*
 * Carries a person in the Agendable role, adding registration, stamp and contact fields to
 * PersonRole. Equality and hashing extend the base with the national and provincial registration
 * numbers. llenarMatriculasNacionalProvincial derives those two numbers from the paired
 * MatriculaTipo and MatriculaNro lists, so it must run before instances are compared or hashed.
 */
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    using System;
    using System.Collections.Generic;

    using Zenmevo.Webfeel.Models.Entities;

    // Agendable.cs
    public class Agendable : PersonRole
    {
        public Agendable() : base(Enums.Roles.Agendable)
        {
        }

        public string MatriculaTipo { get; set; }
        public string MatriculaNacionalNro { get; set; }
        public string MatriculaProvincialNro { get; set; }
        public DateTime? Availability { get; set; }
        public string MatriculaNro { get; set; }
        public string StampSignature { get; set; }
        public string StampName { get; set; }
        public string StampTitle { get; set; }
        public string Photo { get; set; }

        public string CUIT { get; set; }
        public string Celular { get; set; }
        public string Email { get; set; }
        public string ProvinciaID { get; set; }

        /// <summary>
        /// Forwards to the typed overload; null or any object that is not an Agendable becomes null
        /// there and compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as Agendable);
        }

        public bool Equals(Agendable other)
        {
            return other != null &&
                   base.Equals(other) &&
                   this.MatriculaNacionalNro == other.MatriculaNacionalNro &&
                   this.MatriculaProvincialNro == other.MatriculaProvincialNro;
        }

        /// <summary>
        /// Folds in the base hash, then each registration number only when it is non-null; a null
        /// number skips its step, so two objects with null numbers still hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -150172617;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = this.MatriculaNacionalNro != null ? hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.MatriculaNacionalNro) : hashCode;
            hashCode = this.MatriculaProvincialNro != null ? hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.MatriculaProvincialNro) : hashCode;
            return hashCode;
        }

        /// <summary>
        /// Completa los campos MatriculaNacionalNro, MatriculaProvincialNro con la informacion de la relacion XML en MatriculaTipo y MatriculaNro
        /// </summary>
        public void llenarMatriculasNacionalProvincial()
        {
            string[] matriculaTipoArray = null;
            string[] matriculaNroArray = null;
            // Null, empty or whitespace input leaves the array null, and the method then returns
            // with both derived numbers unchanged.
            if (!string.IsNullOrWhiteSpace(this.MatriculaTipo))
            {
                matriculaTipoArray = this.MatriculaTipo.Split(';');
            }
            if (!string.IsNullOrWhiteSpace(this.MatriculaNro))
            {
                matriculaNroArray = this.MatriculaNro.Split(';');
            }

            if (matriculaTipoArray == null || matriculaNroArray == null)
            {
                return;
            }

            int i = 0;
            // Entries pair by position: MatriculaTipo "MN;3" with MatriculaNro "123;456" gives
            // MatriculaNacionalNro "123" and MatriculaProvincialNro "456". Any type token other
            // than "1", "Nacional" or "MN" counts as provincial, and a later entry of the same
            // kind overwrites an earlier one.
            foreach (string tipoMatricula in matriculaTipoArray)
            {
                if (tipoMatricula.Trim() == "1" || tipoMatricula.Trim() == "Nacional" || tipoMatricula.Trim() == "MN")
                {
                    this.MatriculaNacionalNro = matriculaNroArray[i];
                }
                else
                {
                    this.MatriculaProvincialNro = matriculaNroArray[i];
                }
                i++;
            }

        }
    }

}
