/*
 * Candidate person data; FullName and Edad are read-only, their values supplied by the
 * implementer.
 */
using System;

namespace Zenmevo.Webfeel.Models.Entities
{
    public interface ICandidato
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
