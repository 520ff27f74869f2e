/*
 * Turns user, self-registration, professional and protocol DTOs into compact XML strings with one
 * child element per field. Each Crear overload passes its DTO's properties through Campo. Campo
 * writes null as an empty element marked xsi:nil and writes anything else as text from Formatear.
 * SerializarRaiz wraps the fields in a root element that declares the xsi prefix and prints it on
 * a single line. Formatear chooses culture-independent text for each value type, and Sanitizar
 * removes characters that XML 1.0 does not allow. The class keeps no state besides the namespace
 * constant, so calls do not affect each other.
 */
using System.Text;
using System.Xml.Linq;
using Backoffice.Application.AutoRegistros;
using Backoffice.Application.Profesionales;
using Backoffice.Application.Protocolos;
using Backoffice.Application.Usuarios;

namespace Backoffice.Application.Auditoria;

public static class AuditoriaEstadoFactory
{
    /// <summary>
    /// The standard XML Schema instance namespace, needed for the nil attribute that marks null
    /// fields.
    /// </summary>
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// Element names come from nameof, so renaming a DTO property changes the tag it is written
    /// under.
    /// </summary>
    public static string Crear(UsuarioDto usuario) =>
        SerializarRaiz(
            "Usuario",
            Campo(nameof(UsuarioDto.Id), usuario.Id),
            Campo(nameof(UsuarioDto.Username), usuario.Username),
            Campo(nameof(UsuarioDto.Activo), usuario.Activo),
            Campo(nameof(UsuarioDto.FechaCreacion), usuario.FechaCreacion),
            Campo(nameof(UsuarioDto.RoleCode), usuario.RoleCode));

    public static string Crear(AutoRegistroDto autoRegistro) =>
        SerializarRaiz(
            "AutoRegistro",
            Campo(nameof(AutoRegistroDto.Id), autoRegistro.Id),
            Campo(nameof(AutoRegistroDto.Nombres), autoRegistro.Nombres),
            Campo(nameof(AutoRegistroDto.Apellidos), autoRegistro.Apellidos),
            Campo(nameof(AutoRegistroDto.NombreCompleto), autoRegistro.NombreCompleto),
            Campo(nameof(AutoRegistroDto.Dni), autoRegistro.Dni),
            Campo(nameof(AutoRegistroDto.Cuit), autoRegistro.Cuit),
            Campo(nameof(AutoRegistroDto.MatriculaNacionalNro), autoRegistro.MatriculaNacionalNro),
            Campo(nameof(AutoRegistroDto.MatriculaProvincialNro), autoRegistro.MatriculaProvincialNro),
            Campo(nameof(AutoRegistroDto.MatriculaNacionalAuxiliar), autoRegistro.MatriculaNacionalAuxiliar),
            Campo(nameof(AutoRegistroDto.MatriculaProvincialAuxiliar), autoRegistro.MatriculaProvincialAuxiliar),
            Campo(nameof(AutoRegistroDto.MatriculaTipo), autoRegistro.MatriculaTipo),
            Campo(nameof(AutoRegistroDto.IdProfesionalEges), autoRegistro.IdProfesionalEges),
            Campo(nameof(AutoRegistroDto.CodProfesionalSisa), autoRegistro.CodProfesionalSisa),
            Campo(nameof(AutoRegistroDto.TieneClave), autoRegistro.TieneClave),
            Campo(nameof(AutoRegistroDto.Email), autoRegistro.Email),
            Campo(nameof(AutoRegistroDto.Celular), autoRegistro.Celular),
            Campo(nameof(AutoRegistroDto.Sexo), autoRegistro.Sexo),
            Campo(nameof(AutoRegistroDto.FechaNacimiento), autoRegistro.FechaNacimiento),
            Campo(nameof(AutoRegistroDto.ProvinciaId), autoRegistro.ProvinciaId),
            Campo(nameof(AutoRegistroDto.Especialidad), autoRegistro.Especialidad),
            Campo(nameof(AutoRegistroDto.SisaOk), autoRegistro.SisaOk),
            Campo(nameof(AutoRegistroDto.EgesOk), autoRegistro.EgesOk),
            Campo(nameof(AutoRegistroDto.Estado), autoRegistro.Estado),
            Campo(nameof(AutoRegistroDto.FechaSolicitud), autoRegistro.FechaSolicitud),
            Campo(nameof(AutoRegistroDto.FechaRevision), autoRegistro.FechaRevision),
            Campo(nameof(AutoRegistroDto.RevisadoPor), autoRegistro.RevisadoPor),
            Campo(nameof(AutoRegistroDto.Observaciones), autoRegistro.Observaciones));

    /// <summary>
    /// Fields are written in the order listed, so reordering these arguments changes the XML text
    /// produced.
    /// </summary>
    public static string Crear(ProfesionalDto profesional) =>
        SerializarRaiz(
            "Profesional",
            Campo(nameof(ProfesionalDto.Id), profesional.Id),
            Campo(nameof(ProfesionalDto.EntRoleId), profesional.EntRoleId),
            Campo(nameof(ProfesionalDto.Nombres), profesional.Nombres),
            Campo(nameof(ProfesionalDto.Apellidos), profesional.Apellidos),
            Campo(nameof(ProfesionalDto.NombreCompleto), profesional.NombreCompleto),
            Campo(nameof(ProfesionalDto.Dni), profesional.Dni),
            Campo(nameof(ProfesionalDto.Cuit), profesional.Cuit),
            Campo(nameof(ProfesionalDto.MatriculaNacionalNro), profesional.MatriculaNacionalNro),
            Campo(nameof(ProfesionalDto.MatriculaProvincialNro), profesional.MatriculaProvincialNro),
            Campo(nameof(ProfesionalDto.MatriculaTipo), profesional.MatriculaTipo),
            Campo(nameof(ProfesionalDto.Email), profesional.Email),
            Campo(nameof(ProfesionalDto.Celular), profesional.Celular),
            Campo(nameof(ProfesionalDto.Sexo), profesional.Sexo),
            Campo(nameof(ProfesionalDto.FechaNacimiento), profesional.FechaNacimiento),
            Campo(nameof(ProfesionalDto.ProvinciaId), profesional.ProvinciaId),
            Campo(nameof(ProfesionalDto.Especialidad), profesional.Especialidad),
            Campo(nameof(ProfesionalDto.Activo), profesional.Activo),
            Campo(nameof(ProfesionalDto.EstadoProfesional), profesional.EstadoProfesional),
            Campo(nameof(ProfesionalDto.Estado), profesional.Estado),
            Campo(nameof(ProfesionalDto.FechaSolicitud), profesional.FechaSolicitud),
            Campo(nameof(ProfesionalDto.FechaAprobacion), profesional.FechaAprobacion),
            Campo(nameof(ProfesionalDto.EstadoRegistro), profesional.EstadoRegistro),
            Campo(nameof(ProfesionalDto.CodProfesionalSisa), profesional.CodProfesionalSisa),
            Campo(nameof(ProfesionalDto.IdProfesionalEges), profesional.IdProfesionalEges),
            Campo(nameof(ProfesionalDto.MatriculaNacionalAuxiliar), profesional.MatriculaNacionalAuxiliar),
            Campo(nameof(ProfesionalDto.MatriculaProvincialAuxiliar), profesional.MatriculaProvincialAuxiliar),
            Campo(nameof(ProfesionalDto.TieneClave), profesional.TieneClave));

    /// <summary>
    /// Derivante fields go under a nested Derivante element, and Derivante must not be null because
    /// its members are read directly. nameof returns only the last identifier, so the tags are
    /// IdEges, Nombre, and so on.
    /// </summary>
    public static string Crear(ProtocoloDerivanteDto protocolo) =>
        SerializarRaiz(
            "Protocolo",
            Campo(nameof(ProtocoloDerivanteDto.PacienteNombre), protocolo.PacienteNombre),
            Campo(nameof(ProtocoloDerivanteDto.PacienteApellido), protocolo.PacienteApellido),
            Campo(nameof(ProtocoloDerivanteDto.NumeroProtocolo), protocolo.NumeroProtocolo),
            Campo(nameof(ProtocoloDerivanteDto.Sede), protocolo.Sede),
            Campo(nameof(ProtocoloDerivanteDto.DescripcionPracticaPrincipal), protocolo.DescripcionPracticaPrincipal),
            new XElement(
                "Derivante",
                Campo(nameof(ProtocoloDerivanteDto.Derivante.IdEges), protocolo.Derivante.IdEges),
                Campo(nameof(ProtocoloDerivanteDto.Derivante.MatriculaNacional), protocolo.Derivante.MatriculaNacional),
                Campo(nameof(ProtocoloDerivanteDto.Derivante.MatriculaProvincial), protocolo.Derivante.MatriculaProvincial),
                Campo(nameof(ProtocoloDerivanteDto.Derivante.Nombre), protocolo.Derivante.Nombre),
                Campo(nameof(ProtocoloDerivanteDto.Derivante.Apellido), protocolo.Derivante.Apellido)));

    /// <summary>
    /// The params array accepts a mix of XElements, such as the nested Derivante element, and the
    /// root takes them as its children.
    /// </summary>
    private static string SerializarRaiz(string nombre, params object?[] contenido)
    {
        // Declaring xmlns:xsi on the root lets every child's nil attribute use the "xsi" prefix,
        // so LINQ to XML does not generate a prefix of its own.
        XElement raiz = new(nombre, new XAttribute(XNamespace.Xmlns + "xsi", Xsi), contenido);
        // DisableFormatting drops indentation and line breaks, which yields a single-line string
        // such as <Usuario xmlns:xsi="..."><Id>5</Id>...</Usuario>.
        return raiz.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Null becomes &lt;Nombre xsi:nil="true" /&gt;, which a reader can tell apart from an empty
    /// string written as &lt;Nombre&gt;&lt;/Nombre&gt;. bool.TrueString is "True", so it is
    /// lower-cased to match the XML Schema boolean.
    /// </summary>
    private static XElement Campo(string nombre, object? valor) =>
        valor is null
            ? new XElement(nombre, new XAttribute(Xsi + "nil", bool.TrueString.ToLowerInvariant()))
            : new XElement(nombre, Formatear(valor));

    /// <summary>
    /// Gives the element text for a non-null value, using a fixed format so the output does not
    /// depend on the current culture.
    /// </summary>
    private static string Formatear(object valor)
    {
        // The order of the arms matters. DateTime, DateTimeOffset and Enum all implement
        // IFormattable, so they must come before that arm to get round-trip "O" text and plain
        // member names. Numbers fall to IFormattable with invariant culture, so decimal 1234.5
        // always gives "1234.5". Only strings and the fallback ToString text are sanitized,
        // because other values can carry arbitrary characters.
        string texto = valor switch
        {
            string value => Sanitizar(value),
            DateTime value => value.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            DateTimeOffset value => value.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            bool value => value ? "true" : "false",
            Enum value => value.ToString(),
            IFormattable value => value.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => Sanitizar(valor.ToString() ?? string.Empty)
        };
        return texto;
    }

    private static string Sanitizar(string valor)
    {
        // Characters are only removed, so the input length is an upper bound for the capacity.
        StringBuilder builder = new(valor.Length);
        // Runes are whole Unicode scalar values, so a valid surrogate pair is tested as one
        // character. An unpaired surrogate is enumerated as U+FFFD, which is kept.
        foreach (Rune rune in valor.EnumerateRunes())
        {
            if (EsCaracterXmlValido(rune.Value))
            {
                builder.Append(rune.ToString());
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The ranges are tab, LF and CR, plus 0x20–0xD7FF, 0xE000–0xFFFD and 0x10000–0x10FFFF. This
    /// excludes other control characters, surrogate code points, and U+FFFE/U+FFFF.
    /// </summary>
    private static bool EsCaracterXmlValido(int valor) =>
        valor == 9 || valor == 10 || valor == 13 ||
        (valor >= 32 && valor <= 55295) ||
        (valor >= 57344 && valor <= 65533) ||
        (valor >= 65536 && valor <= 1114111);
}
