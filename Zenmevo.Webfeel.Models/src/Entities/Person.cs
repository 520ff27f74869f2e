/*
 * Holds a person's names, birth date, sex code and roles, and derives an uppercase full name and
 * an age from them. Equality and hashing cover ID, names, surnames, sex and birth date, not Roles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zenmevo.Webfeel.Models.Entities
{
    public class Person : IPerson
    {
        public Person()
        {
            // Starts Roles as an empty list so callers can enumerate it before any roles are
            // assigned.
            Roles = new List<PersonRole>();
        }

        public string EntityID { get; set; }

        public string Names { get; set; }

        public string SurNames { get; set; }

        public DateTime DOB { get; set; }

        public string Sexo { get; set; }
        
        /// <summary>
        /// Puts surnames first, trims and uppercases with invariant culture; with SurNames null and
        /// Names "Ana", " Ana" becomes "ANA".
        /// </summary>
        public string FullName
        {
            get
            {
                return (SurNames + " " + Names).Trim().ToUpper(CultureInfo.InvariantCulture);
            }
        }

        public IEnumerable<IPersonRole> Roles { get; set; }

        /// <summary>
        /// Returns null when DOB is unset. Someone born in June, read in March 24 calendar years
        /// later, gets 24 and then 23, because the birthday still lies ahead of today.
        /// </summary>
        public int? Edad
        {
            get
            {
                if (DOB == default(DateTime))
                    return null;

                var today = DateTime.Today;
                var edad = today.Year - DOB.Year;
                
                if (DOB > today.AddYears(-edad)) edad--;
                
                return edad;
            }
        }

        /// <summary>
        /// Only the Person overload of Equals(object) reaches this method, so other IPerson types
        /// compare equal only when this method is called directly.
        /// </summary>
        public bool Equals(IPerson other)
        {
            if (other == null)
                return false;

            return this.EntityID == other.EntityID
                    && this.Names == other.Names
                    && this.SurNames == other.SurNames
                    && this.Sexo == other.Sexo
                    && this.DOB == other.DOB;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Person;

            return other == null ? false : this.Equals(other);
        }

        /// <summary>
        /// Uses the same five fields as Equals, so equal people hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -1282485929;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(EntityID);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Names);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SurNames);
            hashCode = hashCode * -1521134295 + DOB.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Sexo);
            return hashCode;
        }
    }
}
