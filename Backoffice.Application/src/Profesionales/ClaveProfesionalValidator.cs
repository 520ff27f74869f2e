/*
 * Decides whether a password meets the length and character-class rules.
 */
namespace Backoffice.Application.Profesionales;

public static class ClaveProfesionalValidator
{
    public static bool EsValida(string? clave)
    {
        // Length <= 8 makes nine characters the minimum; null or blank input fails at once.
        if (string.IsNullOrWhiteSpace(clave) || clave.Length <= 8)
        {
            return false;
        }

        return clave.Any(char.IsUpper)
            && clave.Any(char.IsLower)
            && clave.Any(EsSimbolo);
    }

    /// <summary>
    /// Digits and whitespace are not symbols.
    /// </summary>
    private static bool EsSimbolo(char c) => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c);
}
