/*
 * Positional record for one audit entry, including its initial and final state strings.
 */
namespace Backoffice.Application.Auditoria;

using System;

public sealed record AuditoriaDetalleDto(
    long Id,
    string? Username,
    DateTimeOffset FechaUtc,
    string? Grupo,
    string Accion,
    string? EntidadId,
    string? Motivo,
    string? EstadoInicial,
    string? EstadoFinal
);
