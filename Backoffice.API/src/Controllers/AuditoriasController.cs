/*
 * Serves audit records to SuperAdmin callers as a paged JSON listing and as xlsx downloads, and
 * marks every response as not to be cached. Each endpoint turns query or route input into a call
 * on AuditoriaService and unwraps the result with Match. A success becomes JSON, or a file built
 * by IAuditoriaExcelExporter, and a failure becomes a problem response. The listing and the bulk
 * export share CrearFiltros, so both build AuditoriaFiltros from the same filter parameters.
 */
using System.ComponentModel.DataAnnotations;
using Backoffice.API.ApiResponses;
using Backoffice.Application.Auditoria;
using Backoffice.Application.Common;
using Backoffice.Domain.Common.Primitives;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Backoffice.API.Controllers;

[ApiController]
[Authorize(Roles = "SuperAdmin")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
[Route("auditorias")]
public sealed class AuditoriasController : ControllerBase
{
    /// <summary>
    /// Declared as a const so the same string can appear in the Produces attributes, which need a
    /// compile-time constant, and also serve as the content type passed to File.
    /// </summary>
    private const string XlsxContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    private readonly AuditoriaService _auditoriaService;
    private readonly IAuditoriaExcelExporter _excelExporter;

    public AuditoriasController(
        AuditoriaService auditoriaService,
        IAuditoriaExcelExporter excelExporter)
    {
        _auditoriaService = auditoriaService;
        _excelExporter = excelExporter;
    }

    [HttpGet]
    [ProducesResponseType(typeof(PagedResult<AuditoriaDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Get(
        [FromQuery] DateOnly? fechaDesde,
        [FromQuery] DateOnly? fechaHasta,
        [FromQuery] string? grupo,
        [FromQuery] string? accion,
        [FromQuery] string? username,
        [FromQuery] string? entidadId,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] [EnumDataType(typeof(AuditoriaSortBy))] AuditoriaSortBy? sortBy = null,
        [FromQuery] bool descending = true,
        CancellationToken ct = default)
    {
        // GetValueOrDefault turns an omitted sortBy into the enum's default member, so leaving the
        // parameter out sorts the same way as asking for that member.
        var filtros = CrearFiltros(
            fechaDesde,
            fechaHasta,
            grupo,
            accion,
            username,
            entidadId,
            page,
            pageSize,
            sortBy.GetValueOrDefault(),
            descending);

        var result = await _auditoriaService.GetAsync(filtros, ct);

        return result.Match(
            Ok,
            ApiResults.Problem);
    }

    [HttpGet("excel")]
    [Produces(XlsxContentType)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ExportarListado(
        [FromQuery] DateOnly? fechaDesde,
        [FromQuery] DateOnly? fechaHasta,
        [FromQuery] string? grupo,
        [FromQuery] string? accion,
        [FromQuery] string? username,
        [FromQuery] string? entidadId,
        [FromQuery] [EnumDataType(typeof(AuditoriaSortBy))] AuditoriaSortBy? sortBy = null,
        [FromQuery] bool descending = true,
        CancellationToken ct = default)
    {
        // The export endpoint takes no paging parameters, so page is fixed at 1 and pageSize at
        // 50, and only the filters and the sort come from the query.
        var filtros = CrearFiltros(
            fechaDesde,
            fechaHasta,
            grupo,
            accion,
            username,
            entidadId,
            page: 1,
            pageSize: 50,
            sortBy.GetValueOrDefault(),
            descending);
        var result = await _auditoriaService.GetForExportAsync(filtros, ct);

        // A success writes the exporter's bytes under the fixed name auditorias.xlsx. Failures go
        // through ExportacionProblem so that an exceeded export limit can get a status of its own.
        return result.Match(
            auditorias => File(
                _excelExporter.ExportarListado(auditorias),
                XlsxContentType,
                "auditorias.xlsx"),
            ExportacionProblem);
    }

    /// <summary>
    /// The {id:long} route constraint means a segment that does not parse as a long never reaches
    /// this action.
    /// </summary>
    [HttpGet("{id:long}/excel")]
    [Produces(XlsxContentType)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ExportarEstados(long id, CancellationToken ct = default)
    {
        var result = await _auditoriaService.GetByIdAsync(id, ct);

        // The download name embeds the requested id, so id 42 yields auditoria-42.xlsx.
        return result.Match(
            auditoria => File(
                _excelExporter.ExportarEstados(auditoria),
                XlsxContentType,
                CrearNombreArchivo(id)),
            ApiResults.Problem);
    }

    /// <summary>
    /// Formatting with the invariant culture keeps the file name independent of the server's
    /// culture settings.
    /// </summary>
    private static string CrearNombreArchivo(long id)
        => $"auditoria-{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}.xlsx";

    /// <summary>
    /// The export-limit error is recognised only by comparing error codes, and every other failure
    /// falls back to ApiResults.Problem unchanged.
    /// </summary>
    private static IActionResult ExportacionProblem(Result result)
    {
        if (result.Error.Code != AuditoriaErrors.LimiteExportacionExcedido.Code)
        {
            return ApiResults.Problem(result);
        }

        // The limit case is reported as 422, with the error code as Title and its description as
        // Detail. Type points at the HTTP semantics section for that status.
        var problemDetails = new ProblemDetails
        {
            Title = result.Error.Code,
            Detail = result.Error.Description,
            Type = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.21",
            Status = StatusCodes.Status422UnprocessableEntity
        };

        // Setting StatusCode from problemDetails.Status keeps the response status equal to the
        // Status in the body.
        return new ObjectResult(problemDetails)
        {
            StatusCode = problemDetails.Status
        };
    }

    /// <summary>
    /// Reorders the arguments for the AuditoriaFiltros constructor, which takes entidadId last. Its
    /// page and pageSize defaults match the defaults of the Get endpoint.
    /// </summary>
    private static AuditoriaFiltros CrearFiltros(
        DateOnly? fechaDesde,
        DateOnly? fechaHasta,
        string? grupo,
        string? accion,
        string? username,
        string? entidadId,
        int page = 1,
        int pageSize = 50,
        AuditoriaSortBy sortBy = default,
        bool descending = true)
        => new(fechaDesde, fechaHasta, grupo, accion, username, page, pageSize, sortBy, descending, entidadId);
}
