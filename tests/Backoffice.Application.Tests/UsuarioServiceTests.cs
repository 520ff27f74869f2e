using Backoffice.Application.Usuarios;
using Backoffice.Domain.Common.Primitives;
using Backoffice.Domain.Usuarios;

namespace Backoffice.Application.Tests;

public class UsuarioServiceTests
{
    private readonly UserRepositoryFake _repo = new();
    private readonly AuditoriaFake _auditoria = new();
    private readonly UsuarioService _service;

    public UsuarioServiceTests()
    {
        _service = new UsuarioService(_repo, new HasherFake(), _auditoria.Service());
    }

    [Fact]
    public async Task Create_GuardaConClaveHasheadaYAudita()
    {
        var result = await _service.CreateAsync(new CrearUsuarioRequest(" ana ", "secreta", "SuperAdmin"), "root");

        Assert.Equal(new UsuarioDto(1, "ana", true, result.Value.FechaCreacion, "SuperAdmin"), result.Value);
        Assert.Equal("hash:secreta", _repo.Items[1].PasswordHash);
        var cambio = Assert.Single(_auditoria.Cambios);
        Assert.Equal(("root", "Usuarios", "Crear", "1", (string?)null), (cambio.Username, cambio.Grupo, cambio.Accion, cambio.EntidadId, cambio.EstadoInicial));
        Assert.Contains("<Username>ana</Username>", cambio.EstadoFinal);
    }

    [Theory]
    [InlineData("ana", "clave", ErrorType.Conflict)]
    [InlineData("  ", "clave", ErrorType.Validation)]
    [InlineData("otro", "", ErrorType.Validation)]
    public async Task Create_RechazaDuplicadoYDatosFaltantes(string username, string clave, ErrorType tipo)
    {
        _repo.Items[1] = new BackofficeUser { Id = 1, Username = "ana", RoleCode = "SuperAdmin" };

        var result = await _service.CreateAsync(new CrearUsuarioRequest(username, clave, "SuperAdmin"), "root");

        Assert.Equal(tipo, result.Error.Type);
        Assert.Single(_repo.Items);
        Assert.Empty(_auditoria.Cambios);
    }

    [Theory]
    [InlineData(null, "hash:vieja")]
    [InlineData("nueva", "hash:nueva")]
    public async Task Update_CambiaActivoYLaClaveSoloSiVieneYAudita(string? clave, string hash)
    {
        _repo.Items[1] = new BackofficeUser { Id = 1, Username = "ana", PasswordHash = "hash:vieja", Activo = true, RoleCode = "SuperAdmin" };

        var result = await _service.UpdateAsync(1, new ActualizarUsuarioRequest(clave, false), "root");

        Assert.False(result.Value.Activo);
        Assert.Equal(hash, _repo.Items[1].PasswordHash);
        var cambio = Assert.Single(_auditoria.Cambios);
        Assert.Equal("Modificar", cambio.Accion);
        Assert.Contains("<Activo>true</Activo>", cambio.EstadoInicial);
        Assert.Contains("<Activo>false</Activo>", cambio.EstadoFinal);
    }

    [Fact]
    public async Task Delete_BorraYAuditaElEstadoPrevio()
    {
        _repo.Items[1] = new BackofficeUser { Id = 1, Username = "ana", RoleCode = "SuperAdmin" };

        var result = await _service.DeleteAsync(1, "root");

        Assert.True(result.IsSuccess);
        Assert.Empty(_repo.Items);
        var cambio = Assert.Single(_auditoria.Cambios);
        Assert.Equal(("Eliminar", (string?)null), (cambio.Accion, cambio.EstadoFinal));
        Assert.Contains("<Username>ana</Username>", cambio.EstadoInicial);
    }

    [Fact]
    public async Task GetUpdateDelete_DeUnUsuarioInexistenteDanNotFound()
    {
        Assert.Equal(ErrorType.NotFound, (await _service.GetByIdAsync(7)).Error.Type);
        Assert.Equal(ErrorType.NotFound, (await _service.UpdateAsync(7, new ActualizarUsuarioRequest("x", true), "root")).Error.Type);
        Assert.Equal(ErrorType.NotFound, (await _service.DeleteAsync(7, "root")).Error.Type);
        Assert.Empty(_auditoria.Cambios);
    }

    [Fact]
    public async Task Get_AcotaLaPaginacion()
    {
        var result = await _service.GetAsync(null, null, 0, -1);

        Assert.Equal((1, 20), (result.Value.Page, result.Value.PageSize));
    }
}
