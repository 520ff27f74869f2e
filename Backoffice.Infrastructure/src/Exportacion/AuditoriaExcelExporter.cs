using System.Xml.Linq;
using Backoffice.Application.Auditoria;
using ClosedXML.Excel;

namespace Backoffice.Infrastructure.Exportacion;

/// <summary>
/// Writes the audit xlsx files with ClosedXML. Dates are shown in Argentina's time zone.
/// </summary>
public sealed class AuditoriaExcelExporter : IAuditoriaExcelExporter
{
    private const string FormatoFecha = "dd/MM/yyyy HH:mm:ss";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// Columns in the order of AuditoriaExportacionDto.
    /// </summary>
    public byte[] ExportarListado(IReadOnlyList<AuditoriaExportacionDto> auditorias)
    {
        using var libro = new XLWorkbook();
        var hoja = libro.Worksheets.Add("Auditorias");
        EscribirEncabezado(hoja, "Id", "Fecha", "Usuario", "Grupo", "Acción", "Entidad", "Motivo");

        var fila = 2;
        foreach (var auditoria in auditorias)
        {
            hoja.Cell(fila, 1).Value = auditoria.Id;
            var fecha = hoja.Cell(fila, 2);
            fecha.Value = AuditoriaZonaHoraria.ConvertirAArgentina(auditoria.FechaUtc).DateTime;
            fecha.Style.DateFormat.Format = FormatoFecha;
            hoja.Cell(fila, 3).Value = auditoria.Username;
            hoja.Cell(fila, 4).Value = auditoria.Grupo;
            hoja.Cell(fila, 5).Value = auditoria.Accion;
            hoja.Cell(fila, 6).Value = auditoria.EntidadId;
            hoja.Cell(fila, 7).Value = auditoria.Motivo;
            fila++;
        }

        return Guardar(libro);
    }

    /// <summary>
    /// One row per field found in either snapshot, in the order the snapshots list them; a field of
    /// a nested element is named "Padre.Campo". A state that is missing (before a creation) or a
    /// null field leaves its cell empty.
    /// </summary>
    public byte[] ExportarEstados(AuditoriaDetalleDto auditoria)
    {
        var inicial = LeerCampos(auditoria.EstadoInicial);
        var final = LeerCampos(auditoria.EstadoFinal);

        using var libro = new XLWorkbook();
        var hoja = libro.Worksheets.Add("Estados");
        EscribirEncabezado(hoja, "Campo", "Estado inicial", "Estado final");

        var fila = 2;
        foreach (var campo in inicial.Keys.Concat(final.Keys).Distinct())
        {
            hoja.Cell(fila, 1).Value = campo;
            hoja.Cell(fila, 2).Value = inicial.GetValueOrDefault(campo);
            hoja.Cell(fila, 3).Value = final.GetValueOrDefault(campo);
            fila++;
        }

        return Guardar(libro);
    }

    private static void EscribirEncabezado(IXLWorksheet hoja, params string[] columnas)
    {
        for (var i = 0; i < columnas.Length; i++)
        {
            hoja.Cell(1, i + 1).Value = columnas[i];
        }
    }

    /// <summary>
    /// Reads the one-line snapshot written by AuditoriaEstadoFactory: a root element with one child
    /// per field, null fields marked xsi:nil.
    /// </summary>
    private static Dictionary<string, string?> LeerCampos(string? estado)
    {
        var campos = new Dictionary<string, string?>();
        if (string.IsNullOrWhiteSpace(estado))
        {
            return campos;
        }

        foreach (var elemento in XElement.Parse(estado).Elements())
        {
            if (elemento.HasElements)
            {
                foreach (var hijo in elemento.Elements())
                {
                    campos[$"{elemento.Name.LocalName}.{hijo.Name.LocalName}"] = Valor(hijo);
                }
            }
            else
            {
                campos[elemento.Name.LocalName] = Valor(elemento);
            }
        }

        return campos;
    }

    private static string? Valor(XElement elemento) =>
        (bool?)elemento.Attribute(Xsi + "nil") == true ? null : elemento.Value;

    private static byte[] Guardar(XLWorkbook libro)
    {
        using var stream = new MemoryStream();
        libro.SaveAs(stream);
        return stream.ToArray();
    }
}
