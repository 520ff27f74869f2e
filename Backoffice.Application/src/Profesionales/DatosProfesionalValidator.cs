/*
 * Validates name and number fields with anchored regexes applied to trimmed input.
 */
using System.Text.RegularExpressions;

namespace Backoffice.Application.Profesionales;

public static class DatosProfesionalValidator
{
    /// <summary>Letras (incluidas acentuadas) y espacios simples entre palabras.</summary>
    private static readonly Regex SoloLetras = new(@"^[\p{L}]+(?: [\p{L}]+)*$", RegexOptions.Compiled);
    private static readonly Regex SoloNumeros = new(@"^[0-9]+$", RegexOptions.Compiled);

    public static bool EsNombreValido(string? value) =>
        !string.IsNullOrWhiteSpace(value) && SoloLetras.IsMatch(value.Trim());

    /// <summary>
    /// Unlike names, null or blank counts as valid, so the number is optional; otherwise only ASCII
    /// digits pass, e.g. "20-123" fails.
    /// </summary>
    public static bool EsNumeroValido(string? value) =>
        string.IsNullOrWhiteSpace(value) || SoloNumeros.IsMatch(value.Trim());
}
