/*
 * Represents a patient's coverage record, linking a patient to a financier and a plan with a
 * membership number, a holder flag, validity dates and an EsGravado setting. FinanciadorID and
 * PlanID fall back to the linked objects' EntRoleID when they are not set directly. Equality
 * compares seven fields, and the typed overload also compares EsGravado. The hash uses the same
 * seven fields, so objects equal under either overload hash alike.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public class CoberturaPaciente: IEquatable<CoberturaPaciente>
    {
        private int? _financiadorID ;
        private int? _planID;

        public int? PacienteID { get; set; }
        public Paciente Paciente { get; set; }

        /// <summary>
        /// A value set directly wins; otherwise the linked Financiador's EntRoleID is used, so with
        /// no value set and Financiador.EntRoleID of 12 the result is 12. Setting null brings the
        /// fallback back.
        /// </summary>
        public int? FinanciadorID { get => _financiadorID ?? Financiador?.EntRoleID; set => _financiadorID = value; }
        public Cobertura Financiador { get; set; }

        public int? PlanID { get => _planID ?? Plan?.EntRoleID; set => _planID = value; }
        public Plan Plan { get; set; }

        public string NroAfiliado { get; set; }

        public bool? EsTitular { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public Enums.EsGravado? EsGravado { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is CoberturaPaciente other)
            {
                return
                    this.PacienteID == other.PacienteID &&
                    this.FinanciadorID == other.FinanciadorID &&
                    this.PlanID == other.PlanID &&
                    this.NroAfiliado == other.NroAfiliado &&
                    this.EsTitular == other.EsTitular &&
                    this.DateFrom == other.DateFrom &&
                    this.DateTo == other.DateTo;
            }
            return false;
        }

        public bool Equals(CoberturaPaciente other)
        {
            // A null other stops at the object overload, which returns false, so other.EsGravado
            // is never read.
            return this.Equals((object)other) &&
                this.EsGravado == other.EsGravado;
        }

        public override int GetHashCode()
        {
            var hashCode = -83067550;
            hashCode = hashCode * -1521134295 + PacienteID.GetHashCode();
            hashCode = hashCode * -1521134295 + FinanciadorID.GetHashCode();
            hashCode = hashCode * -1521134295 + PlanID.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(NroAfiliado);
            hashCode = hashCode * -1521134295 + EsTitular.GetHashCode();
            hashCode = hashCode * -1521134295 + DateFrom.GetHashCode();
            hashCode = hashCode * -1521134295 + DateTo.GetHashCode();
            return hashCode;
        }
    }

}
