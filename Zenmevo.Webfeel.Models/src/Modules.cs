/*
 * Static holder for two enumerations. WebfeelModule gives each application area or action a fixed
 * number, and AccessTypes is a bit set of what a user may do with a control, so a module number
 * and an access mask can be stored or compared together.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public static class Modules
    {
        /// <summary>
        /// Members are identified by their explicit numbers, not by their position, so a member can
        /// be placed anywhere in the list without shifting the others, while changing an existing
        /// number changes what stored values mean. Not every number is used; for example 67 to 69
        /// and 73 are absent, so casting an arbitrary integer may give an undefined member, which
        /// Enum.IsDefined detects.
        /// </summary>
        public enum WebfeelModule
        {
            Login = 1,
            Roles = 2,
            CancelarProcedimiento = 3,
            Agenda = 4,
            CancelarProcedimientoRealizado = 5,
            CancelarProcedimientoObservado = 6,
            CancelarProcedimientoARealizar = 7,
            CancelarProcedimientoAceptado = 8,
            CancelarProcedimientoEnTratamiento = 9,
            CambiarFechaProcedimiento = 10,
            AsignarTurno = 11,
            PresupuestoAplicarDescuentoProcedimiento = 12,
            PresupuestoAplicarDescuentoGeneral = 13,
            HistoriaClinica = 14,
            Paciente = 15,
            BusquedaPaciente = 16,
            GraficoDatosPaciente = 17,
            AgendaDiaria = 18,
            PresupuestoObservaciones = 19,
            Odontograma = 20,
            Pagos = 21,
            NotaCredito = 22,
            NotaDebito = 23,
            OdontogramaCambioUsuarioProcedimiento = 24,
            OdontogramaModificarBorrarObservaciones = 25,
            Genograma = 26,
            UploadDocumentosHC = 27,
            DiagnosticoNUSP = 28,
            RelacionesPaciente = 29,
            FenrolorEASY = 30,
            FenrolorHistorialAsociado = 31,
            FenrolorPacienteOI = 32,
            VistaRapidaAgendaDiaria = 33,
            VistaRapidaSesiones = 34,
            PasarAIncobrable = 35,
            Contactos = 36,
            Medicamentos = 37,
            Tareas = 38,
            Problemas = 39,
            EstadisticasTurnos = 40,
            PlanillaDiariaImprimirTurno = 41,
            PlanillaDiariaImprimirCertificado = 42,
            PlanillaDiariaImprimirHC = 43,
            Turnos = 44,
            PlanillaDiariaFacturacion = 45,
            CerrarActos = 46,
            GalnobexCMD = 47,
            PendientesImprimir = 48,
            PendientesCargarFormulario = 49,
            PendientesActualizarTarea = 50,
            VistaRapidaResumenHC = 51,
            PlanillaDiariaConfirmarTurnosMasivo = 52,
            PlanillaDiariaCargarAusenteTerapeuta = 53,
            /// <summary>
            /// Declared out of numeric order, with 58 before 57 and Persona at 54 after both; this
            /// has no effect because each value is set explicitly.
            /// </summary>
            PlanillaDiariaObservacionCita = 58,
            PlanillaDiariaDarTurnosMultiples = 57,
            Persona = 54,
            ReprocesarRelevantes = 55,
            Solicitaciones = 56,
            MedicacionCambiarVia = 59,
            ImagenesMedicas = 60,
            FirmaDigital = 61,
            PuedeVerPacientesDeOtros = 62,
            Laboratorio = 63,
            BorrarActoFirma = 64,
            FacturaCancelar = 65,
            PuedeVerTodasLasTareas = 66,
            PuedeOperarEnTodasEmpresas = 70,
            OperarTurnosOtros = 71,
            RecepcionAmbulatorio = 72,
            AnularOcuparSlots = 74,

            /// <summary>
            /// Values 100 to 105 form their own band after the last value below it, 74.
            /// </summary>
            OdontoCrearProcedimiento = 100,
            CallCenter = 101,
            Enfermeria = 102,
            Facturacion = 103,
            RendicionCaja = 104,
            TareasPendientes = 105,


            /// <summary>
            /// The 200 band runs without gaps from 200 to 253.
            /// </summary>
            NuevaSolicitudInterna = 200,
            NuevaSolicitudExterna = 201,
            SolicitudesExterna = 202,
            SolicitudesInterna = 203,
            SolicitudesConfirmadas = 204,
            SolicitudesDadasDeBaja = 205,
            HomeCamas = 206,
            SolicitudesRechazadas = 207,
            ReporteIngresos = 208,
            RecursosCama = 209,
            BloqueosCama = 210,
            MapaCama = 211,
            NuevaSolicitudFinanciador = 212,
            SolicitudesFinanciador = 213,
            VisibleDestination = 214,
            PreSolicitudesCau = 215,
            AdministrarReglas = 216,
            DisponibilidadesClinicas = 217,
            MoliEmergencias = 218,
            ABMReglasGerencial = 219,
            ABMReglasGerencialBlacklist = 220,
            HomeGerencial = 221,
            MapaCamasGerencial = 222,
            DerivacionesGerencial = 223,
            SolicitudesGerencial = 224,
            HistoricoGerencial = 225,
            ForzadasAutorizacionGerencial = 226,
            ReporteReglasGerencial = 227,
            EstadisticasGerencial = 228,
            ABMReglasGerencialCoberturaConvenio = 229,
            ABMReglasGerencialLimitanteServicio = 230,
            ABMReglasGerencialLimitanteEquipamiento = 231,
            ABMReglasGerencialBloqueoComercial = 232,
            ABMReglasGerencialSectorClinica = 233,
            ABMReglasGerencialNegocio = 234,
            HistoricoGerencialEdicion = 235,
            SolicitudesGuardia = 236,
            Reportes = 237,
            DefinicionAgendas = 238,
            VisionOcupacional = 239,
            EliminarActo = 240,
            Feriado = 241,
            DeudaResumenCtaCte = 242,
            ReportesTelefonista = 243,
            ReportesRecepcionista = 244,
            ReportesAuxiliar = 245,
            DatosPersonales = 246,
            DatosPersona = 247,
            ABMReglasGerencialDiagnosticos = 248,
            UploadFilesHC = 249,
            AdministrarIntervalos=250,
            ServiciosFacturacion = 251,
            AuditoriaTerrenoFenrolor = 252,
            AuditoriaTerrenoExterno = 253,
            /// <summary>
            /// The last five members jump to 1000 and then step by 10, up to 1040.
            /// </summary>
            ProntuarioDosDentes = 1000,
            ReportesAdministrativo = 1010,
            BloquearAgenda = 1020,
            RestringirDarTurno = 1030,
            EsRolLiquidacoes = 1040
        }
        /// <summary>
        /// Flags enum whose rights are powers of two that combine with bitwise OR; for example Read
        /// | Update is 1 | 4 = 5, and (mask &amp; AccessTypes.Update) != 0 tests for one right.
        /// Full is 255, with all eight low bits set, so it holds every named right (Read through
        /// Execute add up to 31) plus bits 32, 64 and 128, which have no name. None is 0, so
        /// HasFlag(None) is true for any mask; test for no access with equality instead.
        /// </summary>
        [Flags]
        public enum AccessTypes
        {
            /// <summary>
            /// No access is allowed
            /// </summary>
            None = 0,
            /// <summary>
            /// Indicates that the user may read the control
            /// </summary>
            Read = 1,
            /// <summary>
            /// Indicates that the user may add a new entry in the control
            /// </summary>
            Add = 2,
            /// <summary>
            /// Indicates that the user may update an entry in the control
            /// </summary>
            Update = 4,
            /// <summary>
            /// Indicates that the user may remove an entry in the control
            /// </summary>
            Remove = 8,
            /// <summary>
            /// Indicates that the user may execute a function in the control
            /// </summary>
            Execute = 16,
            /// <summary>
            /// Standard
            /// </summary>
            Full = 255
        }
    }
}
