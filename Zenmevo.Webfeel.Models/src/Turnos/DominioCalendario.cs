/*
 * Calendar options and a schedule contract: Flags enums choose what a calendar query loads,
 * FueraRango picks all, valid or out-of-range entries, and IEsquema exposes a weekly scheme's
 * read-only times, dates and capacity. Nullable reference checking is off until the file's end.
 */
#nullable disable
using System;


namespace Zenmevo.Webfeel.Models.Turnos
{
    [Flags()]
    public enum AgruparCitas
    {
        Nada = 0,
        Sede = 1,
        Especialidad = 2,
        Cobertura = 3,
        Agendable = 4,
        Usuario = 5,
        GrupoCobertura = 6

    }

    [Flags()]
    public enum TraerDatosSesiones
    {
        SoloOcupacion = 0,
        Descripciones = 1,
        Esquemas = 2,
        RecesosYFeriados = 4,
        FullNameUsuario = 5,
        Citas = 16,
        Todo = 7
    }
    [Flags()]
    public enum TraerDatos
    {
        SoloOcupacion = 0,
        Descripciones = 1,
        Esquemas = 2,
        RecesosYFeriados = 4,
        FullNameUsuario = 5,
        Sesiones= 16,
        Todo = 7,
        CitasEstadoLlegada = 32,
        /// <summary>
        /// Combined flag: 32 | 1 = 33, so a bitwise test finds both CitasEstadoLlegada and
        /// Descripciones in it.
        /// </summary>
        CitasEstadoLlegada_DatosCompletos = CitasEstadoLlegada | Descripciones
    }


    public enum FueraRango
    {
        Todas = 0,
        SoloValidas = 1,
        SoloFueraRango = 2
    }


    public interface IEsquema
    {
        int ID { get; }
        Agenda Agenda { get; }
        int DiaSemana { get; }
        int? Frecuencia { get; }
        EspacioFisico EspacioFisico { get; }
        TimeSpan HoraDesde { get; }
        TimeSpan HoraHasta { get; }
        DateTime? DateFrom { get; }
        DateTime? DateTo { get; }
        int? Sobreturnos { get; }
        int? FormaAtencion { get; }
    }

}


#nullable restore
