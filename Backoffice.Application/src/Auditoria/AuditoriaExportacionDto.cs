/*
 * Positional record holding one audit entry's fields for an export row.
 */
namespace Backoffice.Application.Auditoria;

using System;

public sealed record AuditoriaExportacionDto(
    long Id,
    DateTimeOffset FechaUtc,
    string? Username,
    string? Grupo,
    string Accion,
    string? EntidadId,
    string? Motivo
);
