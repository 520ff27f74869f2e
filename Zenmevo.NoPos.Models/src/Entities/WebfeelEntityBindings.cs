/*
 * Converts between Webfeel model types and this namespace's entities through extension methods.
 * Practices, coverages, patient coverages and plans convert both ways, while firms, sites and
 * specialities convert only from Webfeel. Every converter here returns null for a null source.
 * Because extension methods are static calls, nested conversions can run on members that may be
 * null without checking them first. EntRoleID maps to ID and EntityID maps to UID. Composite
 * objects such as plans and patient coverages convert their parts by calling the neighbouring
 * converters.
 */
using Zenmevo.NoPos.Models.Persons;
using Zenmevo.NoPos.Models.Operation;

namespace Zenmevo.NoPos.Models.Entities
{
    using Webfeel = Zenmevo.Webfeel.Models;
    using WebfeelEntities = Zenmevo.Webfeel.Models.Entities;
    public static class WebfeelEntityBindings {
        // Empresa
        public static Firm ToFirm(this Webfeel.Empresa empresa) {
            // Only identity and description carry over; Liable, Address and Schedules stay unset.
            return empresa == null ? null : new Firm {
                ID = empresa.EntRoleID,
                UID = empresa.EntityID,
                Description = empresa.Description
            };
        }
        // Sede
        public static Site ToSite(this Webfeel.Sede sede) {
            // The address comes from Domicilio through ToAddress, and Contacts stays unset.
            return sede == null ? null : new Site {
                ID = sede.EntRoleID,
                UID = sede.EntityID,
                Description = sede.Description,
                Address = sede.Domicilio.ToAddress()
            };
        }

        // Especialidad
        public static MedicalSpeciality ToMedicalSpeciality(this Webfeel.Especialidad especialidad) {
            return especialidad == null ? null : new MedicalSpeciality {
                ID = especialidad.EntRoleID,
                UID = especialidad.EntityID,
                Description = especialidad.Description
            };
        }

        // Prestacion
        public static MedicalPractice ToMedicalPractice(this Webfeel.Prestacion prestacion) {
            // MedicalPractice has no ID, so EntRoleID is not carried over and ToPrestacion cannot
            // restore it.
            return prestacion == null ? null : new MedicalPractice {
                UID = prestacion.EntityID,
                Description = prestacion.Description
            };
        }
        public static Webfeel.Prestacion ToPrestacion(this MedicalPractice medicalPractice) {
            return medicalPractice == null ? null : new Webfeel.Prestacion {
                EntityID = medicalPractice.UID,
                Description = medicalPractice.Description
            };
        }

        // Cobertura

        public static HealthCoverage ToHealthCoverage(this Webfeel.Cobertura cobertura) {
            return cobertura == null ? null : new HealthCoverage {
                ID = cobertura.EntRoleID,
                UID = cobertura.EntityID,
                Description = cobertura.Description
            };
        }
        public static Webfeel.Cobertura ToCobertura(this HealthCoverage healthCoverage) {
            // Reverses ToHealthCoverage, sending ID back to EntRoleID and UID back to EntityID.
            return healthCoverage == null ? null : new Webfeel.Cobertura {
                EntRoleID = healthCoverage.ID,
                EntityID = healthCoverage.UID,
                Description = healthCoverage.Description
            };
        }

        // Cobertura de paciente
        public static PatientCoverage ToPatientCoverage(this Webfeel.CoberturaPaciente coberturaPaciente) {
            // Financiador and Plan go through ToHealthCoverage and ToHealthPlan, so a missing Plan
            // simply yields Plan = null.
            return coberturaPaciente == null ? null : new PatientCoverage {
                Coverage = coberturaPaciente.Financiador.ToHealthCoverage(),
                AffiliateNumber = coberturaPaciente.NroAfiliado,
                IsHolder = coberturaPaciente.EsTitular,
                Plan = coberturaPaciente.Plan.ToHealthPlan()
            };
        }
        public static Webfeel.CoberturaPaciente ToCoberturaPaciente(this PatientCoverage patientCoverage) {
            // FinanciadorID uses null-conditional access, so a missing Coverage leaves both
            // Financiador and FinanciadorID null.
            return patientCoverage == null ? null : new Webfeel.CoberturaPaciente {
                Financiador = patientCoverage.Coverage.ToCobertura(),
                FinanciadorID = patientCoverage.Coverage?.ID,
                NroAfiliado = patientCoverage.AffiliateNumber,
                EsTitular = patientCoverage.IsHolder,
                Plan = patientCoverage.Plan.ToPlan()
            };
        }

        // Plan
        public static HealthPlan ToHealthPlan(this Webfeel.Plan plan) {
            // The nested Cobertura is converted as well, giving the plan its own new
            // HealthCoverage.
            return plan == null ? null : new HealthPlan {
                ID = plan.EntRoleID,
                UID = plan.EntityID,
                Coverage = plan.Cobertura.ToHealthCoverage(),
                Description = plan.Description
            };
        }
        public static Webfeel.Plan ToPlan(this HealthPlan healthPlan) {
            // ID and UID go back to EntRoleID and EntityID, and the coverage converts through
            // ToCobertura.
            return healthPlan == null ? null : new Webfeel.Plan {
                EntRoleID = healthPlan.ID,
                EntityID = healthPlan.UID,
                Cobertura = healthPlan.Coverage.ToCobertura()
            };
        }
    }
}
