/*
 * Groups the numeric role codes for patients, practitioners, sites, firms, specialities and users.
 * User and WebUser share 998, so the two names stand for one equal value.
 */
namespace Zenmevo.NoPos.Models.Entities {
    public static class Roles {
        public enum Role {
            Patient       =    10,
            TemporaryPatient =     11,

            Practitioner =    403,

            Site         =   994,
            Firm         =   995,

            MedicalSpeciality =    997,

            User         =   998,
            WebUser      =   998
        }
    }
}
