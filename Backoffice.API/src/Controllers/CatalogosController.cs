/*
 * Exposes the specialty catalog to any authenticated caller and turns the service's result
 * straight into an HTTP response.
 */
using Backoffice.API.ApiResponses;
using Backoffice.Application.Catalogos;
using Backoffice.Domain.Common.Primitives;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Backoffice.API.Controllers;

[ApiController]
[Authorize]
public class CatalogosController : ControllerBase
{
    private readonly CatalogosService _catalogosService;

    public CatalogosController(CatalogosService catalogosService)
    {
        _catalogosService = catalogosService;
    }

    [HttpGet("especialidades")]
    public async Task<IActionResult> ListEspecialidades(CancellationToken ct)
    {
        var result = await _catalogosService.ListEspecialidadesAsync(ct);
        // A successful result becomes a 200 with the list as its body, and a failure becomes a
        // problem response from ApiResults.Problem.
        return result.Match(Ok, ApiResults.Problem);
    }
}
