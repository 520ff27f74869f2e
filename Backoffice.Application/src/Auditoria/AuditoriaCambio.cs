/*
 * Immutable audit entry: actor, group, action, entity, before/after states and an optional reason.
 */
namespace Backoffice.Application.Auditoria;

public sealed record AuditoriaCambio(
    string Username,
    string Grupo,
    string Accion,
    string EntidadId,
    string EstadoInicial,
    string EstadoFinal,
    string? Motivo = null);
