/*
 * Holds one migration record for a Turno: sequence, Turno ID and date, specialty, person,
 * establishment and insurance codes, the Migrated value, the exception reason, TurnoInfo,
 * Federacion and a byte Tipo.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class TurnoMigracion
    {
        public int Id { get; set; }
        public int Sequence { get; set; }
        public int TurnoID { get; set; }
        public int SpecialtyCode { get; set; }
        public int NaturalPersonCode { get; set; }
        public int EstablishmentCode { get; set; }
        public int InsuranceCode { get; set; }
        public string ReasonException { get; set; }
        public int Migrated { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? TurnoDate { get; set; }
        public string TurnoInfo { get; set; }
        public string Federacion { get; set; }
        public byte Tipo { get; set; }
    }
}
