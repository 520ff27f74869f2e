/*
 * Tests AutoRegistroService wired to in-memory fakes across intake, approve, reject and reprocess.
 * Each test checks the result or error code, plus what the service stored, sent or registered. The
 * fakes share objects with the test, so a record saved by Guardar is the same instance the service
 * reads and changes. Its fields therefore show whether the service touched it.
 */
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.AutoRegistros;
using Backoffice.Domain.AutoRegistros;
using Microsoft.Extensions.Logging.Abstractions;

namespace Backoffice.Application.Tests;

public class AutoRegistroServiceTests
{
    private readonly AutoRegistroRepositoryFake _repo = new();
    private readonly ProfesionalRepositoryFake _profesionales = new();
    private readonly EmailSenderFake _email = new();
    private readonly AuditoriaFake _auditoria = new();
    private readonly AutoRegistroService _service;

    public AutoRegistroServiceTests()
    {
        // Real AutoRegistroService with fakes around it. The hasher prefixes hash:, and the audit
        // service writes into _auditoria.
        _service = new AutoRegistroService(_repo, _profesionales, new StubSisaEgesValidator(), new HasherFake(), _email,
            _auditoria.Service(), NullLogger<AutoRegistroService>.Instance);
    }

    /// <summary>
    /// Positional request with the matricula and the password in their slots and every other
    /// optional value null. The default password passes the service's checks.
    /// </summary>
    private static IngestaAutoRegistroRequest Ingesta(string? matriculaNacional, string clave = "Clave$egura1") =>
        new("Ana", "Paz", "30111222", null, matriculaNacional, null, null, null, null, clave, "ana@x.com", null, "F", null, null, null);

    /// <summary>
    /// Saves a record and writes the fake's id back onto it, since the fake's InsertAsync only
    /// returns the id.
    /// </summary>
    private AutoRegistro Guardar(AutoRegistroEstado estado, bool sisaOk, bool egesOk, string? matricula = "5")
    {
        var item = new AutoRegistro
        {
            Nombres = "Ana", Apellidos = "Paz", Dni = "1", MatriculaNacionalNro = matricula, Email = "ana@x.com",
            Estado = estado, SisaOk = sisaOk, EgesOk = egesOk, FechaSolicitud = DateTime.UtcNow
        };
        item.Id = _repo.InsertAsync(item).Result;
        return item;
    }

    [Fact]
    public async Task Ingesta_SinRespuestaDeLosRegistrosGuardaLaClaveHasheadaYQuedaEnRevision()
    {
        // The intake is attributed to the system username.
        var result = await _service.IngestaAsync(Ingesta("4242"), "SISTEMA:INGESTA");

        Assert.Equal(AutoRegistroEstado.Pendiente, result.Value.Estado);
        // The stored hash is the fake's prefix plus the plain password, which shows the password
        // went through the hasher.
        Assert.Equal("hash:Clave$egura1", _repo.Items[result.Value.Id].ClaveHash);
        Assert.Empty(_profesionales.Items);
        // Exactly one mail is sent, of the in-review kind.
        Assert.Equal(EstadoCuentaMail.EnRevision, Assert.Single(_email.Enviados));
    }

    [Fact]
    public async Task Ingesta_RechazaDatosInvalidosODuplicados()
    {
        // A short password is rejected. After that, any entry in Duplicados marks an otherwise
        // valid request as a duplicate.
        Assert.Equal("AutoRegistro.ClaveInvalida", (await _service.IngestaAsync(Ingesta("0000", "corta"), null)).Error.Code);
        _profesionales.Duplicados.Add("DNI_DUPLICADO");
        Assert.Equal("AutoRegistro.DatosDuplicados", (await _service.IngestaAsync(Ingesta("0000"), null)).Error.Code);
        // Neither rejected request may leave a record behind.
        Assert.Empty(_repo.Items);
    }

    [Theory]
    [InlineData(AutoRegistroEstado.Pendiente, false, "AutoRegistro.EgesNoValido")]
    [InlineData(AutoRegistroEstado.Rechazado, true, "AutoRegistro.NoPendiente")]
    public async Task Aprobar_RequierePendienteYEges(AutoRegistroEstado estado, bool egesOk, string error)
    {
        // sisaOk is false in both rows, so only the state and the EGES flag vary.
        var item = Guardar(estado, sisaOk: false, egesOk);

        var result = await _service.AprobarAsync(item.Id, "ana", "ok");

        // The error code must match, and the stored record's state must stay as it was.
        Assert.Equal((error, estado), (result.Error.Code, item.Estado));
        Assert.Empty(_profesionales.Items);
    }

    [Fact]
    public async Task Rechazar_SoloUnPendienteExistente()
    {
        var item = Guardar(AutoRegistroEstado.Rechazado, false, false);

        Assert.Equal("AutoRegistro.NoPendiente", (await _service.RechazarAsync(item.Id, "ana", null)).Error.Code);
        // 99 is an id that no record has.
        Assert.Equal("AutoRegistro.NoEncontrado", (await _service.RechazarAsync(99, "ana", null)).Error.Code);
        Assert.Empty(_email.Enviados);
    }

    [Fact]
    public async Task Reprocesar_ConSisaOkSoloRevalidaEgesYNoTocaLosDatos()
    {
        var item = Guardar(AutoRegistroEstado.Pendiente, sisaOk: true, egesOk: false);

        // A new name and matricula are sent, but the record already has SisaOk, so only the EGES
        // check runs again.
        var result = await _service.ReprocesarAsync(item.Id, Reproceso("Eva", "0000", "1111"), "ana");

        Assert.Equal(AutoRegistroEstado.Pendiente, result.Value.Estado);
        // The original name and matricula stay, and EgesOk remains false.
        Assert.Equal(("Ana", "5", false), (item.Nombres, item.MatriculaNacionalNro, item.EgesOk));
        // The service still saves the record exactly once.
        Assert.Equal(1, _repo.Updates);
        Assert.Empty(_email.Enviados);
        // A record that is already approved cannot be reprocessed.
        Assert.Equal("AutoRegistro.NoReprocesable",
            (await _service.ReprocesarAsync(Guardar(AutoRegistroEstado.Aprobado, true, true).Id, Reproceso(null, null, null), "ana")).Error.Code);
    }

    [Fact]
    public async Task Reprocesar_NoApruebaPorEstadoSinSisa()
    {
        var item = Guardar(AutoRegistroEstado.Pendiente, sisaOk: false, egesOk: false);

        // The request asks for Aprobado through with. Without SISA, the state must not follow the
        // request.
        var result = await _service.ReprocesarAsync(item.Id, Reproceso(null, "9999", null) with { Estado = AutoRegistroEstado.Aprobado }, "ana");

        Assert.Equal((AutoRegistroEstado.Pendiente, AutoRegistroEstado.Pendiente), (result.Value.Estado, item.Estado));
        Assert.Empty(_profesionales.Items);
    }

    /// <summary>
    /// Positional reprocess request: the name goes first, the matricula fourth and the third
    /// argument sixth, with everything else null.
    /// </summary>
    private static ReprocesarAutoRegistroRequest Reproceso(string? nombres, string? matricula, string? auxiliar) =>
        new(nombres, null, null, matricula, null, auxiliar, null, null, null, null, null, null, null);
}
