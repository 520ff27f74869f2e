/*
 * Carries a person in the AgendableEmergencias role with registration, stamp and contact fields on
 * top of PersonRole. The national and provincial registration numbers feed equality and hashing.
 * They are derived by llenarMatriculasNacionalProvincial from semicolon-separated type and number
 * lists, so that call has to come after MatriculaTipo and MatriculaNro are loaded and before the
 * object is hashed.
 */
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    using System;
    using System.Collections.Generic;

    using Zenmevo.Webfeel.Models.Entities;

    public class AgendableEmergencias : PersonRole
    {
        public AgendableEmergencias() : base(Enums.Roles.AgendableEmergencias)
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
        /// Starts from the base PersonRole hash and mixes in each registration number only if it is
        /// non-null, so leaving both null yields just the seeded base hash.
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
            // Both arrays stay null unless their source string has visible content; if either is
            // missing the method returns and keeps whatever numbers were already set.
            string[] matriculaTipoArray = null;
            string[] matriculaNroArray = null;
            if (!string.IsNullOrWhiteSpace(this.MatriculaTipo))
            {
                matriculaTipoArray = this.MatriculaTipo.Split(';');
            }
            if (!string.IsNullOrWhiteSpace(this.MatriculaNro))
            {
                matriculaNroArray = this.MatriculaNro.Split(';');
            }

            if(matriculaTipoArray == null || matriculaNroArray == null)
            {
                return;
            }

            int i = 0;
            // The i-th type decides where the i-th number goes: types "1;MP" with numbers "900;77"
            // put "900" in MatriculaNacionalNro and "77" in MatriculaProvincialNro. Types are
            // trimmed before matching "1", "Nacional" or "MN"; the numbers themselves are not.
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
