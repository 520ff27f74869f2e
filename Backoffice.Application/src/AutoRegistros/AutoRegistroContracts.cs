using Backoffice.Domain.AutoRegistros;

namespace Backoffice.Application.AutoRegistros;

/// <summary>Datos de un profesional recibido desde el portal auto-registro.</summary>
public sealed record IngestaAutoRegistroRequest(
    string? Nombres,
    string? Apellidos,
    string? Dni,
    string? Cuit,
    string? MatriculaNacionalNro,
    string? MatriculaProvincialNro,
    string? MatriculaTipo,
    string? IdProfesionalEges,
    string? CodProfesionalSisa,
    string? Clave,
    string? Email,
    string? Celular,
    string? Sexo,
    DateTime? FechaNacimiento,
    string? ProvinciaId,
    string? Especialidad);

/// <summary>Resolución manual de un auto-registro pendiente que no validó contra EGeS.</summary>
public sealed record RevisarAutoRegistroRequest(string? Observaciones);

/// <summary>
/// Corrección y reprocesamiento manual de un auto-registro pendiente. Todos los campos son opcionales.
/// </summary>
public sealed record ReprocesarAutoRegistroRequest(
    string? Nombres,
    string? Apellidos,
    string? Dni,
    string? MatriculaNacionalNro,
    string? MatriculaProvincialNro,
    string? MatriculaNacionalAuxiliar,
    string? MatriculaProvincialAuxiliar,
    string? IdProfesionalEges,
    string? CodProfesionalSisa,
    string? Email,
    string? Clave,
    string? Sexo,
    AutoRegistroEstado? Estado);
