/*
 * Static lookup tables that tie numeric role codes to display names, entity types,
 * description-field strings and relation-type strings. The public `Roles` enum is the shared key:
 * `tiposRoles`, `tiposDescrip` and `tiposByRolID` are read by the `GetRoleByType`,
 * `GetCampoDescripByType` and `GetCampoDescripByRolID` helpers. `RoleValuesRelationTypes` pairs a
 * start role with an end role and gives the `RelationTypes` string for that link. All tables are
 * filled once during static initialization and are only read by the code shown. Each helper uses
 * the dictionary indexer, so a key absent from its table throws `KeyNotFoundException` instead of
 * returning a default.
 */
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public static class Enums
    {
        #region Enum Roles

        /// <summary>
        /// The values are not contiguous and are not declared in numeric order. `Prestacion` is 0,
        /// so `default(Roles)` and any uninitialized `Roles` field read as `Prestacion`. Casting an
        /// int that has no member here still compiles and gives an unnamed `Roles` value.
        /// </summary>
        public enum Roles
        {
            /// <summary>
            /// `Cita` is the only negative member. Outside this enum it is used only as the end
            /// role in `RoleValuesRelationTypes`.
            /// </summary>
            Cita = -2,

            Prestacion = 0,

            Paciente = 10,

            PacienteTemporario = 11,

            Prestador = 20,

            Cobertura = 30,

            Plan = 34,

            Contrato = 37,

            ListaPrecios = 38,

            Recepcionista = 180,

            Agendable = 200,

            AgendableEmergencias = 206,

            AgendableQx = 204,

            Profesional = 403,

            AuditorFenrolor = 737,

            EspacioFisicoQX = 992,

            EspacioFisico = 993,

            Sede = 994,

            Empresa = 995,

            SistemaExterno = 996,

            Especialidad = 997,

            Usuario = 998,

            UsuarioWeb = 1998,

            UsuarioWebNoActivado = 1999,

            Grupos = 300,

            GrupoEspecialidades = 9970,

            Candidato = 1403,

            UsuarioQXGIC = 2040,

            /// <summary>
            /// `rolesDesc` has no entry for this member or for the ones below it. The same is true
            /// of `Cita`.
            /// </summary>
            Entidad = 1,

            Prepaga = 12,

            GoldenPatient = 13,

            PersonalSalud = 201,

            UsuarioWebExterno = 1997,

            AdmisionEmpresaAuto = 9950,
        }

        /// <summary>
        /// Participation.ParticipationType. The patient is 10 (the personal-data act is read with
        /// 10 and 11), the user 998; the candidate takes its role, 1403.
        /// </summary>
        public enum ParticipationTypes
        {
            PacienteNoFelicitar = 10,
            UltimoUsuarioModificoRegistro = 998,
            /// <summary>
            /// No `Roles` member has the value 999. Casting `Digitador` to `Roles` therefore gives
            /// an unnamed value.
            /// </summary>
            Digitador = 999,
            Beneficiario = 1403
        }

        /// <summary>
        /// Maps each role to a display string. `Prestacion` (0) maps to "Unknown", so an unset
        /// `Roles` value also shows as "Unknown". Roles such as `Cita`, `Prepaga` or
        /// `AdmisionEmpresaAuto` have no entry: the indexer throws for them, so callers that may
        /// meet them need `TryGetValue`. `readonly` only stops the field from being reassigned; any
        /// caller can still add or change entries.
        /// </summary>
        public static readonly Dictionary<Roles, string> rolesDesc = new Dictionary<Roles, string>
        {
            { Roles.Prestacion, "Unknown" },
            { Roles.Paciente, "Paciente" },
            { Roles.PacienteTemporario, "Paciente Temporario" },
            { Roles.Prestador, "Prestador" },
            { Roles.Cobertura, "Cobertura" },
            { Roles.Plan, "Plan" },
            { Roles.Contrato, "Contrato" },
            { Roles.ListaPrecios, "Lista De Precios" },
            { Roles.Recepcionista, "Recepcionista" },
            { Roles.Agendable, "Agendable" },
            { Roles.AgendableQx, "AgendableQx" },
            { Roles.AgendableEmergencias, "AgendableEmergencias" },
            { Roles.Profesional, "Profesional" },
            { Roles.AuditorFenrolor, "Auditor Fenrolor" },
            { Roles.EspacioFisicoQX, "EspacioFisicoQX" },
            { Roles.EspacioFisico, "EspacioFisico" },
            { Roles.Sede, "Sede" },
            { Roles.Empresa, "Empresa" },
            { Roles.SistemaExterno, "SistemaExterno" },
            { Roles.Especialidad, "Especialidad" },
            { Roles.Usuario, "Usuario" },
            { Roles.UsuarioWeb, "UsuarioWeb" },
            { Roles.UsuarioWebNoActivado, "UsuarioWeb No Activado" },
            { Roles.Grupos, "Grupos" },
            { Roles.GrupoEspecialidades, "Grupos Especialidades" },
            { Roles.Candidato, "Candidato" },
            { Roles.UsuarioQXGIC, "Usuario QX - GIC" }
        };

        /// <summary>
        /// Keyed by exact runtime `Type`, so a subclass of `Paciente` does not match the `Paciente`
        /// entry. Only the 16 types listed here resolve. `SistemaExterno`, for example, appears in
        /// `tiposDescrip` but not in this table.
        /// </summary>
        private static readonly Dictionary<Type, Roles> tiposRoles = new Dictionary<Type, Roles>
        {

            { typeof(Paciente), Roles.Paciente},
            { typeof(Prestador), Roles.Prestador},
            { typeof(Cobertura), Roles.Cobertura},
            { typeof(Plan), Roles.Plan},

            { typeof(Agendable), Roles.Agendable},
            { typeof(AgendableQx), Roles.AgendableQx},
            { typeof(AgendableEmergencias), Roles.AgendableEmergencias},
            { typeof(Profesional), Roles.Profesional},

            { typeof(Sede), Roles.Sede},
            { typeof(Empresa), Roles.Empresa},

            { typeof(Especialidad), Roles.Especialidad},
            { typeof(GrupoEspecialidades), Roles.GrupoEspecialidades},

            { typeof(Usuario), Roles.Usuario},
            { typeof(UsuarioWeb), Roles.UsuarioWeb},

            { typeof(Candidato), Roles.Candidato }
        };

        /// <summary>
        /// Gives the description-field string for an entity type. `Plan` uses "PLAN", the specialty
        /// types use "DESCRIPCION", and the rest listed use "DENOMINACION". `EntityRole` maps to an
        /// empty string, so callers get "" for it rather than an exception. `Profesional`,
        /// `AgendableQx` and `AgendableEmergencias` are absent here, even though `Profesional` has
        /// an entry in `tiposByRolID`.
        /// </summary>
        private static readonly Dictionary<Type, string> tiposDescrip = new Dictionary<Type, string>
        {
            { typeof(Prestador), "DENOMINACION"},
            { typeof(Cobertura), "DENOMINACION"},
            { typeof(Plan), "PLAN"},

            { typeof(Sede), "DENOMINACION"},
            { typeof(Empresa), "DENOMINACION"},

            { typeof(Especialidad), "DESCRIPCION"},
            { typeof(GrupoEspecialidades), "DESCRIPCION"},

            { typeof(Agendable), "DENOMINACION"},
            { typeof(SistemaExterno), "DENOMINACION"},
            { typeof(Usuario), "DENOMINACION"},
            { typeof(Paciente), "DENOMINACION"},

            { typeof(Grupo), "DENOMINACION"},

            { typeof(EntityRole), "" }
        };

        /// <summary>
        /// Holds the same kind of strings as `tiposDescrip`, but keyed by raw role id so callers
        /// holding only an int can look them up. Key 550 has no `Roles` member, so it is written as
        /// a literal. `IsPersonRole` also lists 550.
        /// </summary>
        private static readonly Dictionary<int, string> tiposByRolID = new Dictionary<int, string>
        {
            { (int)Roles.Prestador, "DENOMINACION"},
            { (int)Roles.Cobertura, "DENOMINACION"},
            { (int)Roles.Plan, "PLAN"},
            { (int)Roles.Sede, "DENOMINACION"},
            { (int)Roles.Empresa, "DENOMINACION"},
            { (int)Roles.Especialidad, "DESCRIPCION"},
            { (int)Roles.GrupoEspecialidades, "DESCRIPCION"},
            { (int)Roles.Agendable, "DENOMINACION"},
            { (int)Roles.Profesional, "DENOMINACION"},
            { 550, "NAME"},
            { (int)Roles.SistemaExterno, "DENOMINACION"},
            { (int)Roles.ListaPrecios, "DESCRIPCION"}
        };

        /// <summary>
        /// Example: `GetRoleByType(typeof(Sede))` returns `Roles.Sede` (994). A type missing from
        /// `tiposRoles` throws `KeyNotFoundException`, and a null argument throws
        /// `ArgumentNullException` from the dictionary.
        /// </summary>
        public static Roles GetRoleByType(Type tipo)
        {
            return tiposRoles[tipo];
        }

        /// <summary>
        /// Example: `typeof(Plan)` gives "PLAN" and `typeof(EntityRole)` gives "". Any other
        /// unlisted type throws `KeyNotFoundException`.
        /// </summary>
        public static string GetCampoDescripByType(Type tipo)
        {
            return tiposDescrip[tipo];
        }

        /// <summary>
        /// Example: 38 (`ListaPrecios`) gives "DESCRIPCION", while 10 (`Paciente`) has no entry and
        /// throws `KeyNotFoundException`.
        /// </summary>
        public static string GetCampoDescripByRolID(int rolID)
        {
            return tiposByRolID[rolID];
        }

        /// <summary>
        /// This is an extension method on int, so it can be called as `rolID.IsPersonRole()`. Only
        /// the thirteen ids listed return false. Every other value returns true, including
        /// `Agendable` (200), `Profesional` (403), `Cita` (-2) and ids with no `Roles` member, such
        /// as 12345.
        /// </summary>
        public static bool IsPersonRole(this int rolID)
        {
            switch (rolID)
            {
                case (int)Roles.Prestacion:
                case (int)Roles.Prestador:
                case (int)Roles.Cobertura:
                case (int)Roles.Plan:
                case (int)Roles.Contrato:
                case (int)Roles.ListaPrecios:
                case (int)Roles.Recepcionista:
                case (int)Roles.EspacioFisico:
                case (int)Roles.Sede:
                case (int)Roles.Empresa:
                case (int)Roles.SistemaExterno:
                case (int)Roles.Especialidad:
                case 550:
                    return false;


                default:
                    return true;
            }
        }
        #endregion

        #region Dictionary descripcionTiposDescripcion

        /// <summary>
        /// Builds a new list on every read, so a caller that casts it back to `List&lt;string&gt;`
        /// and changes it does not affect other readers. The 17 strings are returned in this fixed
        /// order.
        /// </summary>
        public static IEnumerable<string> RemindersMessagesTypes
        {
            get
            {
                return new List<string>
                {
                     "Reminder_D-0",
                     "Reminder_D-0_2",
                     "Reminder_D-0_50",
                     "Reminder_D-0_54",
                     "Reminder_D-0_58",
                     "Reminder_D-2",
                     "Reminder_D-2_1_1",
                     "Reminder_D-2_50",
                     "Reminder_D-2_54",
                     "Reminder_D-2_58",
                     "Reminder_D-5",
                     "Reminder_D-5_1_1",
                     "Reminder_D-5_2",
                     "Reminder_D-5_50",
                     "Reminder_D-5_54",
                     "Reminder_D-5_58",
                     "Reminder_D-7_58"
                };
            }
        }

        /// <summary>
        /// `ResponsableInscripto` is 0, so an unset `CondicionesIVA` value reads as it.
        /// </summary>
        public enum CondicionesIVA
        {
            ConsumidorFinal = 4,
            ResponsableInscripto = 0
        }

        /// <summary>
        /// No member has the value 4, so casting 4 gives an unnamed value. `Ambos` (0) is the
        /// default.
        /// </summary>
        public enum EsGravado
        {
            Ambos = 0,
            Exento = 1,
            Gravado = 2,
            ivaInscriptoResponsable = 3,
            Monotributista = 5
        }

        /// <summary>
        /// Each property returns a fixed literal. Callers compare against these exact,
        /// case-sensitive strings.
        /// </summary>
        public static class EventRelationDescription
        {

            public static string ActoAtencion
            {
                get { return "Act_Atencion"; }
            }
            public static string ActoCall
            {
                get { return "Act_Call"; }
            }
        }

        /// <summary>
        /// Lookups are directional: (`Empresa`, `Sede`) gives "Instancia_Sede", but (`Sede`,
        /// `Empresa`) is not a key. The components are nullable, yet no key holds null, so a lookup
        /// with a null start or end finds nothing. Several pairs share one string. For example,
        /// `Empresa` to `Paciente` and to `PacienteTemporario` both give "Sede_Paciente", and
        /// `Cobertura` to `Especialidad` gives the same "External_Especialidad" as `SistemaExterno`
        /// to `Especialidad`. The property is get-only, but the dictionary itself can still be
        /// changed.
        /// </summary>
        public static Dictionary<(Roles? start, Roles? end), string> RoleValuesRelationTypes { get; } = new Dictionary<(Roles? start, Roles? end), string>
        {
            { (Roles.Profesional, Roles.Especialidad), RelationTypes.ProfesionalEspecialidad},
            { (Roles.Empresa, Roles.Usuario), RelationTypes.UsuarioPermisoEmpresa},
            { (Roles.Empresa, Roles.AgendableQx), RelationTypes.SedeAgendableQx},
            { (Roles.Empresa, Roles.Especialidad), RelationTypes.SedeEspecialidad},
            { (Roles.Empresa, Roles.Profesional), RelationTypes.SedeProfesional},
            { (Roles.Empresa, Roles.Agendable), RelationTypes.SedeAgendable},
            { (Roles.Empresa, Roles.AgendableEmergencias), RelationTypes.SedeAgendableEmergencias},
            { (Roles.Empresa, Roles.Sede), RelationTypes.InstanciaSede},
            { (Roles.Empresa, Roles.Paciente), RelationTypes.SedePaciente},
            { (Roles.Empresa, Roles.PacienteTemporario), RelationTypes.SedePaciente},
            { (Roles.Empresa, Roles.Cobertura), RelationTypes.SedeObraSocial},
            { (Roles.Empresa, Roles.Plan), RelationTypes.SedePlanes},
            { (Roles.GrupoEspecialidades, Roles.Especialidad), RelationTypes.GrupoEspecialidad},
            { (Roles.Cobertura, Roles.Prestador), RelationTypes.CoberturaPrestador},
            { (Roles.Plan, Roles.Prestador), RelationTypes.PlanPrestador},
            { (Roles.Especialidad, Roles.Prestacion), RelationTypes.EspecialidadPrestacion},
            { (Roles.SistemaExterno, Roles.Prestador), RelationTypes.SistemaExternoPrestador},
            { (Roles.SistemaExterno, Roles.Empresa), RelationTypes.SistemaExternoEmpresa},
            { (Roles.SistemaExterno, Roles.Especialidad), RelationTypes.SistemaExternoEspecialidad},
            { (Roles.SistemaExterno, Roles.Profesional), RelationTypes.SistemaExternoProfesional},
            { (Roles.SistemaExterno, Roles.Agendable), RelationTypes.SistemaExternoAgendable},
            { (Roles.SistemaExterno, Roles.AgendableQx), RelationTypes.SistemaExternoAgendableQx},
            { (Roles.SistemaExterno, Roles.AgendableEmergencias), RelationTypes.SistemaExternoAgendableEmergencias},
            { (Roles.SistemaExterno, Roles.Usuario), RelationTypes.SistemaExternoUsuario},
            { (Roles.SistemaExterno, Roles.Sede), RelationTypes.SistemaExternoSede},
            { (Roles.SistemaExterno, Roles.Paciente), RelationTypes.SistemaExternoPaciente},
            { (Roles.SistemaExterno, Roles.PacienteTemporario), RelationTypes.SistemaExternoPaciente},
            { (Roles.SistemaExterno, Roles.Cobertura), RelationTypes.SistemaExternoCobertura},
            { (Roles.SistemaExterno, Roles.Plan), RelationTypes.SistemaExternoPlan},
            { (Roles.SistemaExterno, Roles.Prestacion), RelationTypes.SistemaExternoPrestacion},
            { (Roles.SistemaExterno, Roles.Cita), RelationTypes.SistemaExternoCita},
            { (Roles.Cobertura, Roles.Paciente), RelationTypes.PacienteCobertura},
            { (Roles.Cobertura, Roles.Especialidad), RelationTypes.SistemaExternoEspecialidad},
            { (Roles.Cobertura, Roles.Profesional), RelationTypes.SistemaExternoProfesional},
            { (Roles.Cobertura, Roles.Prestacion), RelationTypes.SistemaExternoPrestacion},
            { (Roles.Plan, Roles.Paciente), RelationTypes.PacientePlan},
            { (Roles.Sede, Roles.EspacioFisico), RelationTypes.SedeRecepcion},
            { (Roles.EspacioFisico, Roles.EspacioFisico), RelationTypes.RecepcionPuesto},
            { (Roles.EspacioFisico, Roles.Prestacion), RelationTypes.RecepcionConsultorios},
            { (Roles.Sede, Roles.Agendable), RelationTypes.SedeAgendable},
            { (Roles.Sede, Roles.AgendableEmergencias), RelationTypes.SedeAgendableEmergencias}
        };

        /// <summary>
        /// Each string is matched exactly, and separators and casing vary from one property to the
        /// next. `InstanciaUsuario`, `ExclusionAgendablePrestacion`, `GruposcoringCobertura`,
        /// `GrupoConfianza` and the two connectivity properties do not appear in
        /// `RoleValuesRelationTypes`.
        /// </summary>
        public static class RelationTypes
        {
            public static string InstanciaSede
            {
                get { return "Instancia_Sede"; }
            }
            public static string InstanciaUsuario
            {
                get { return "Instancia_Usuario"; }
            }
            public static string SedeAgendable
            {
                get { return "Sede_Agendable"; }
            }
            public static string SedeProfesional
            {
                get { return "Sede_Profesional"; }
            }
            public static string SedeAgendableQx
            {
                // The returned text ends in an uppercase "QX", unlike the property name.
                get { return "Sede_AgendableQX"; }
            }
            public static string SedeAgendableEmergencias
            {
                get { return "Sede_AgendableEmergencias"; }
            }
            public static string SedeEspecialidad
            {
                get { return "Sede_Especialidad"; }
            }
            public static string SedeObraSocial
            {
                // Returns the short form "Sede_OS", not the property name.
                get { return "Sede_OS"; }
            }
            public static string SedePaciente
            {
                get { return "Sede_Paciente"; }
            }
            public static string SedePlanes
            {
                get { return "Sede_Planes"; }
            }
            public static string ProfesionalEspecialidad
            {
                get { return "profesional-especialidad"; }
            }
            public static string EspecialidadPrestacion
            {
                get { return "especialidad-prestacion"; }
            }
            public static string ExclusionAgendablePrestacion
            {
                get { return "exclusion-agendable-prestacion"; }
            }
            public static string UsuarioPermisoEmpresa
            {
                get { return "Usuario_permiso_empresa"; }
            }
            public static string GruposcoringCobertura
            {
                get { return "gruposcoring-cobertura"; }
            }
            public static string GrupoEspecialidad
            {
                get { return "grupo-especialidad"; }
            }
            public static string SedeRecepcion
            {
                get { return "sede-recepcion"; }
            }
            public static string RecepcionPuesto
            {
                get { return "recepcion-puesto"; }
            }
            public static string RecepcionConsultorios
            {
                get { return "recepcion-consultorios"; }
            }
            public static string PacienteCobertura
            {
                get { return "paciente-cobertura"; }
            }
            public static string PacientePlan
            {
                get { return "paciente-plan"; }
            }
            public static string CoberturaPrestador
            {
                get { return "Cobertura_Prestador"; }
            }
            public static string PlanPrestador
            {
                get { return "Plan_Prestador"; }
            }
            /// <summary>
            /// This is the only `SistemaExterno` relation that keeps that prefix. The others below
            /// begin with "External_".
            /// </summary>
            public static string SistemaExternoPrestador
            {
                get { return "SistemaExterno_Prestador"; }
            }
            public static string SistemaExternoEmpresa
            {
                get { return "External_Empresa"; }
            }
            public static string SistemaExternoSede
            {
                get { return "External_Sede"; }
            }
            public static string SistemaExternoProfesional
            {
                get { return "External_Profesional"; }
            }
            public static string SistemaExternoAgendable
            {
                get { return "External_Agendable"; }
            }
            public static string SistemaExternoUsuario
            {
                get { return "External_Usuario"; }
            }
            public static string SistemaExternoEspecialidad
            {
                get { return "External_Especialidad"; }
            }
            public static string SistemaExternoCobertura
            {
                get { return "External_Cobertura"; }
            }
            public static string SistemaExternoPlan
            {
                get { return "External_Plan"; }
            }
            public static string SistemaExternoPaciente
            {
                get { return "External_Paciente"; }
            }
            public static string GrupoConfianza
            {
                get { return "Grupo_Confianza"; }
            }
            public static string SistemaExternoPrestacion
            {
                get { return "External_Prestacion"; }
            }
            public static string SistemaExternoAgendableQx
            {
                get { return "External_AgendableQx"; }
            }
            public static string SistemaExternoAgendableEmergencias
            {
                get { return "External_AgendableEmergencias"; }
            }
            public static string SistemaExternoCita
            {
                get { return "External_Cita"; }
            }
            public static string TieneConectividadDesdeEmpresa
            {
                get { return "TieneConectividadDesdeEmpresa"; }
            }
            public static string EmpresaTieneConectividadDesdePrestador
            {
                get { return "EmpresaTieneConectividadDesdePrestador"; }
            }
        }

        /// <summary>
        /// The values are not contiguous: 21 is undefined, and `OrderLaboratorio` stands far apart
        /// from the rest.
        /// </summary>
        public enum OrderType
        {
            Indicacion = 17,
            Receta = 18,
            GenericOrder = 19,
            Derivacion = 20,
            Certificado = 22,
            OrderLaboratorio = 106370
        }

        /// <summary>
        /// `Webfeel` is 0, so it is the default renderer for an unset value.
        /// </summary>
        public enum RendererType
        {
            Webfeel = 0,
            Clever = 1
        }

        /// <summary>
        /// No member is 0, so `default(TipoFacturacion)` is an unnamed value.
        /// </summary>
        public enum TipoFacturacion
        {
            Inmediata = 1,
            Diferida = 2
        }

        #endregion Dictionaries
    }
}
