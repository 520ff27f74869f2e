/*
 * Tests UsuarioService with an in-memory user store, the prefixing hasher and the audit fake. It
 * covers creation, update, deletion and paging, checking both results and what was stored or
 * audited. xUnit builds a new instance per test, so the store starts empty and the first insert
 * gets id 1.
 */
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
    public async Task Create_GuardaLaClaveHasheada()
    {
        // The username is sent padded and must be stored trimmed, and the password must pass
        // through the fake hasher.
        var result = await _service.CreateAsync(new CrearUsuarioRequest(" ana ", "secreta", "SuperAdmin"), "root");

        Assert.Equal(("ana", "hash:secreta"), (result.Value.Username, _repo.Items[1].PasswordHash));
    }

    [Theory]
    [InlineData("ana", ErrorType.Conflict)]
    [InlineData("  ", ErrorType.Validation)]
    public async Task Create_RechazaDuplicadoYDatosFaltantes(string username, ErrorType tipo)
    {
        // User 1 already holds the name, so that name conflicts and a blank one fails validation.
        // Either way the store keeps one user and nothing is audited.
        _repo.Items[1] = new BackofficeUser { Id = 1, Username = "ana", RoleCode = "SuperAdmin" };

        var result = await _service.CreateAsync(new CrearUsuarioRequest(username, "clave", "SuperAdmin"), "root");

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

        // A null password leaves the stored hash unchanged. Activo is set to false in both rows.
        var result = await _service.UpdateAsync(1, new ActualizarUsuarioRequest(clave, false), "root");

        Assert.False(result.Value.Activo);
        Assert.Equal(hash, _repo.Items[1].PasswordHash);
        var cambio = Assert.Single(_auditoria.Cambios);
        // Audit states are XML holding the active flag before and after the change.
        Assert.Contains("<Activo>true</Activo>", cambio.EstadoInicial);
        Assert.Contains("<Activo>false</Activo>", cambio.EstadoFinal);
    }

    [Fact]
    public async Task UpdateDelete_DeUnUsuarioInexistenteDanNotFound()
    {
        // Id 7 does not exist in the empty store.
        Assert.Equal(ErrorType.NotFound, (await _service.UpdateAsync(7, new ActualizarUsuarioRequest("x", true), "root")).Error.Type);
        Assert.Equal(ErrorType.NotFound, (await _service.DeleteAsync(7, "root")).Error.Type);
        Assert.Empty(_auditoria.Cambios);
    }

    [Fact]
    public async Task Get_AcotaLaPaginacion()
    {
        // Page 0 becomes 1, and a negative size becomes the default of 20.
        var result = await _service.GetAsync(null, null, 0, -1);

        Assert.Equal((1, 20), (result.Value.Page, result.Value.PageSize));
    }
}
