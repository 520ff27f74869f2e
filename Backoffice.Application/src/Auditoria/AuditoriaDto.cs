/*
 * Positional record for one audit entry's summary fields, without any state strings.
 */
namespace Backoffice.Application.Auditoria;

using System;

public sealed record AuditoriaDto(
    long Id,
    string? Username,
    DateTimeOffset FechaUtc,
    string? Grupo,
    string Accion,
    string? EntidadId,
    string? Motivo
);
