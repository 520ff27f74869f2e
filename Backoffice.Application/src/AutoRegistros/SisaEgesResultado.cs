namespace Backoffice.Application.AutoRegistros;

/// <summary>
/// Resultado de la validación contra SISA y EGES para un auto‑registro.
/// Incluye también los identificadores obtenidos de ambos servicios.
/// </summary>
public sealed record SisaEgesResultado(
    bool SisaOk,
    bool EgesOk,
    string? CodProfesionalSisa = null,
    string? IdProfesionalEges = null,
    string? MatriculaNacionalSisa = null,
    string? MatriculaProvincialSisa = null);
