/*
 * Converts audit dates between Buenos Aires time and UTC, resolving the zone id once in a static
 * initializer, so a host without it fails on first use.
 */
namespace Backoffice.Application.Auditoria;

public static class AuditoriaZonaHoraria
{
    public const string Id = "America/Argentina/Buenos_Aires";

    private static readonly TimeZoneInfo Zona = TimeZoneInfo.FindSystemTimeZoneById(Id);

    public static DateTime InicioDelDiaUtc(DateOnly fecha)
    {
        // Local midnight with Unspecified kind, so ConvertTimeToUtc reads it in Zona.
        var local = fecha.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return TimeZoneInfo.ConvertTimeToUtc(local, Zona);
    }

    public static DateTimeOffset ConvertirAArgentina(DateTimeOffset fechaUtc) =>
        TimeZoneInfo.ConvertTime(fechaUtc, Zona);
}
