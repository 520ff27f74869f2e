/*
 * Basic person contract with the same members as ICandidato; FullName and Edad are read-only.
 */
using System;

namespace Zenmevo.Webfeel.Models.Entities
{
    public interface IPerson
    {
        string EntityID { get; set; }
        string Names { get; set; }
        string SurNames { get; set; }
        string FullName { get; }
        DateTime DOB { get; set; }
        string Sexo { get; set; }
        int? Edad { get; }
    }
}
