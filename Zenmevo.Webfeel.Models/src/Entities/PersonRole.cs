/*
 * Extends EntityRole with a person's names, birth date, sex and a free-form string dictionary of
 * institution data. From these it derives an upper-cased full name and an age. Equality and
 * hashing combine these fields with the base role's own Equals and GetHashCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Entities
{
	public class PersonRole : EntityRole, IPerson, IEquatable<PersonRole>, IPersonRole
	{
		public PersonRole() { }

		public PersonRole(Enums.Roles role) : base(role)
		{
		}

		public string Names { get; set; }
		public string SurNames { get; set; }
		public DateTime DOB { get; set; }
		public string Sexo { get; set; }

		/// <summary>
		/// datos particulares de la institución
		/// </summary>
		public Dictionary<string, string> ExtraInfo { get; set; }

		/// <summary>
		/// Surname comes first. Trim drops the joining space when either part is null or empty, and
		/// invariant upper-casing gives the same result under any culture: SurNames "Diaz" with
		/// Names "ana" gives "DIAZ ANA".
		/// </summary>
		public string FullName => (SurNames + " " + Names).Trim().ToUpper(CultureInfo.InvariantCulture);
		public int? Edad
		{
			get
			{
				// An unset DOB (DateTime.MinValue) yields null rather than an age of nearly two
				// thousand years.
				if (this.DOB == DateTime.MinValue) return null;
				var today = DateTime.Today;
				var edad = today.Year - DOB.Year;
				// Subtracts one while this year's birthday is still ahead. Someone born in June
				// who is checked in March, 24 calendar years later, gets 23.
				if (DOB > today.AddYears(-edad)) edad--;
				return edad;
			}
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as PersonRole);
		}

		public bool Equals(PersonRole other)
		{
			// ExtraInfo goes through the dictionary type's default comparer, which for Dictionary
			// means reference equality. Two roles holding equal but separately built dictionaries
			// therefore compare unequal.
			return other != null &&
				   base.Equals(other) &&
				   Names == other.Names &&
				   SurNames == other.SurNames &&
				   DOB == other.DOB &&
				   Sexo == other.Sexo &&
				   EqualityComparer<Dictionary<string, string>>.Default.Equals(ExtraInfo, other.ExtraInfo);
		}

		public override int GetHashCode()
		{
			// Mixes the same fields that Equals compares, so objects that are equal also hash
			// alike.
			var hashCode = 1584813479;
			hashCode = hashCode * -1521134295 + base.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Names);
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SurNames);
			hashCode = hashCode * -1521134295 + DOB.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Sexo);
			hashCode = hashCode * -1521134295 + EqualityComparer<Dictionary<string, string>>.Default.GetHashCode(ExtraInfo);
			return hashCode;
		}
	}
}
