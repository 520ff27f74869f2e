/*
 * Tests ProfesionalService.CambiarEstadoAsync on a store seeded with one active professional, E1.
 * It checks which requested values map to which state and audit action, and which requests are
 * refused without any change.
 */
using Backoffice.Application.Profesionales;
using Backoffice.Domain.Common.Primitives;
using Backoffice.Domain.Profesionales;

namespace Backoffice.Application.Tests;

public class ProfesionalServiceTests
{
    private readonly ProfesionalRepositoryFake _repo = new();
    private readonly AuditoriaFake _auditoria = new();
    private readonly ProfesionalService _service;

    public ProfesionalServiceTests()
    {
        _service = new ProfesionalService(_repo, new HasherFake(), new EmailSenderFake(), _auditoria.Service());
        _repo.Items["E1"] = new Profesional { EntityId = "E1", Nombres = "Ana", Apellidos = "Paz", Dni = "1", EstadoProfesional = "ACTIVO", Activo = true };
    }

    [Theory]
    [InlineData("baja", "BAJA", "DarDeBaja")]
    [InlineData("ACTIVO", "ACTIVO", "Activar")]
    public async Task CambiarEstado_GuardaElEstadoYAuditaSuAccion(string pedido, string estado, string accion)
    {
        // One row gives the requested state in lower case, and the stored state must come back
        // upper-case.
        var result = await _service.CambiarEstadoAsync("E1", pedido, "ana");

        Assert.Equal(estado, result.Value.EstadoProfesional);
        // Activo follows the fake's rule: true only for ACTIVO.
        Assert.Equal(estado == "ACTIVO", result.Value.Activo);
        var cambio = Assert.Single(_auditoria.Cambios);
        Assert.Equal(("Profesionales", accion, "E1"), (cambio.Grupo, cambio.Accion, cambio.EntidadId));
    }

    [Theory]
    [InlineData("E1", "SUSPENDIDO", false, ErrorType.Validation)]
    [InlineData("E9", "ACTIVO", false, ErrorType.NotFound)]
    [InlineData("E1", "ACTIVO", true, ErrorType.Conflict)]
    public async Task CambiarEstado_RechazaEstadoInvalidoAusenteODuplicado(string id, string estado, bool duplicado, ErrorType tipo)
    {
        // E1 starts from BAJA here, so any accepted change would be visible.
        _repo.Items["E1"].EstadoProfesional = "BAJA";
        // With a duplicate reported, reactivating E1 must conflict.
        if (duplicado) _repo.Duplicados.Add("DNI_DUPLICADO");

        var result = await _service.CambiarEstadoAsync(id, estado, "ana");

        Assert.Equal(tipo, result.Error.Type);
        // On every refusal, E1 keeps BAJA and nothing is audited.
        Assert.Equal("BAJA", _repo.Items["E1"].EstadoProfesional);
        Assert.Empty(_auditoria.Cambios);
    }
}
