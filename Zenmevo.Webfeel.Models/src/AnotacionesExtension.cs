/*
 * Enumerations for rule kinds, audit events and flow types, each value numbered explicitly so that
 * stored or sent numbers keep their meaning. The audit and flow members carry Spanish display text
 * in a DescriptionAttribute, which callers can read through System.ComponentModel instead of
 * showing the member name.
 */
using System.ComponentModel;


namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Backed by byte, so every value must stay between 0 and 255. The values fall in bands: 1 to 9
    /// for attention kinds, 20 to 29 for features and direct-to-reception criteria, 40 to 42 for
    /// negations, 91 and 92 for tolerances, and 100 and up for identifiers. Each No member sits 20
    /// above its Usa counterpart, for example UsaFirma 21 and NoUsaFirma 41.
    /// </summary>
    public enum EReglaTipo : byte
    {
        Consultorio = 1,
        Recepcion = 2,
        RecepcionCaja = 3,
        Guardia = 4,
        GuardiaRecepcion = 5,
        GuardiaSmart = 6,
        GuardiaSmartRecepcion = 7,
        Cai = 8,
        CaiRecepcion = 9,

                
        UsaCopago = 20,
        UsaFirma = 21,
        UsaToken = 22,

        EspecialidadDirectoRecepcion = 23,
        ClasificacionDirectoRecepcion = 24,
        PlanDirectoRecepcion = 25,
        CoberturaDirectoRecepcion = 26,
        ProfesionalDirectoRecepcion = 27,
        AgendaDirectoRecepcion = 28,
        DepartamentoDirectoRecepcion = 29,

        NoUsaCopago = 40,
        NoUsaFirma = 41,
        NoUsaToken = 42,

        ToleranciaAnterior = 91,
        ToleranciaPosterior = 92,

        IdentificadorAgenda = 100,
        SectorEsAdmision = 101,
        SectorEsGuardia = 102        
    }


    public enum EEventoAuditoria
    {
        [Description("Ingreso")]
        Ingreso = 1,
        [Description("Búsqueda de Turnos")]
        BusquedaTurnos = 2,
        [Description("Selección de Turno")]
        SeleccionTurno = 3,
        [Description("Check-In")]
        DoCheckIn = 4,
        [Description("Recepción TASY")]
        RecepcionTasy = 5,
        [Description("Asignación de Fila")]
        DirigirFila = 6,
        [Description("Dirigido a Recepción")]
        DirigirseRecepcion = 7,
        [Description("Solicitud de Turno")]
        PedirTurno = 8,
        [Description("Recepción Guardia")]
        RecepcionGuardia = 9,
        [Description("Turno Demanda Espontánea")]
        TomarTurnoDemandaEspontanea = 10,

        [Description("Selección de Sector")]
        SeleccionSector = 20,
        [Description("Selección de Recepción")]
        SeleccionRecepcion = 21,
        [Description("Navegación")]
        Navegacion = 22
    }

    public enum ETipoFlujo
    {
        [Description("Consultorio")]
        Consultorio = 1,
        [Description("Admisión")]
        Admision = 2,
        [Description("Guardia")]
        Guardia = 3,
    }
}
