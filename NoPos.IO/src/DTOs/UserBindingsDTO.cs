/*
 * Carries one user's personal data together with related records, each group under its own prefix:
 * Emp, Sede, Prof, Especialidad and Prestacion. The other groups' role IDs are nullable, unlike
 * UsrEntRoleID, and Prestacion has none. UsrDOB and ProfDOB are non-nullable, so an unset date
 * reads as DateTime.MinValue.
 */
using System;

namespace NoPos.IO.DTOs
{
    public class UserBindingsDTO
    {
        public string UsrNames { get; set; }
        public string UsrSurNames { get; set; }
        public DateTime UsrDOB { get; set; }
        public string UsrSex { get; set; }
        public string UsrEntityID { get; set; }
        public int UsrEntRoleID { get; set; }

        public int? EmpEntRoleID { get; set; }
        public string EmpEntityID { get; set; }
        public string EmpDescription { get; set; }

        public int? SedeEntRoleID { get; set; }
        public string SedeEntityID { get; set; }
        public string SedeDescription { get; set; }

        public int? ProfEntRoleID { get; set; }
        public string ProfEntityID { get; set; }
        public string ProfSurNames { get; set; }
        public string ProfNames { get; set; }
        public DateTime ProfDOB { get; set; }
        public string ProfSex { get; set; }

        public int? EspecialidadEntRoleID { get; set; }
        public string EspecialidadEntityID { get; set; }
        public string EspecialidadDescription { get; set; }

        public string PrestacionEntityID { get; set; }
        public string PrestacionDescription { get; set; }
    }
}
