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
        _service = new AutoRegistroService(_repo, _profesionales, new StubSisaEgesValidator(), new HasherFake(), _email,
            _auditoria.Service(), NullLogger<AutoRegistroService>.Instance);
    }

    private static IngestaAutoRegistroRequest Ingesta(string? matriculaNacional, string clave = "Clave$egura1") =>
        new("Ana", "Paz", "30111222", null, matriculaNacional, null, null, null, null, clave, "ana@x.com", null, "F", null, null, null);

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

    [Theory]
    [InlineData("0000", AutoRegistroEstado.Aprobado, EstadoCuentaMail.Aprobado, 1)]
    [InlineData("1111", AutoRegistroEstado.Pendiente, EstadoCuentaMail.EnRevision, 0)]
    [InlineData("4242", AutoRegistroEstado.Pendiente, EstadoCuentaMail.EnRevision, 0)]
    public async Task Ingesta_ApruebaSoloConSisaYEgesOk(string matricula, AutoRegistroEstado estado, EstadoCuentaMail mail, int profesionales)
    {
        var result = await _service.IngestaAsync(Ingesta(matricula), "SISTEMA:INGESTA");

        Assert.Equal(estado, result.Value.Estado);
        Assert.Equal("hash:Clave$egura1", _repo.Items[result.Value.Id].ClaveHash);
        Assert.Equal(profesionales, _profesionales.Items.Count);
        Assert.Equal(mail, Assert.Single(_email.Enviados).Estado);
        Assert.Equal("Crear", _auditoria.Cambios[0].Accion);
    }

    [Fact]
    public async Task Ingesta_RechazaDatosInvalidosODuplicados()
    {
        Assert.Equal("AutoRegistro.ClaveInvalida", (await _service.IngestaAsync(Ingesta("0000", "corta"), null)).Error.Code);
        _profesionales.Duplicados.Add("DNI_DUPLICADO");
        Assert.Equal("AutoRegistro.DatosDuplicados", (await _service.IngestaAsync(Ingesta("0000"), null)).Error.Code);
        Assert.Empty(_repo.Items);
    }

    [Theory]
    [InlineData(AutoRegistroEstado.Pendiente, true, null)]
    [InlineData(AutoRegistroEstado.Pendiente, false, "AutoRegistro.EgesNoValido")]
    [InlineData(AutoRegistroEstado.Rechazado, true, "AutoRegistro.NoPendiente")]
    public async Task Aprobar_RequierePendienteYEges(AutoRegistroEstado estado, bool egesOk, string? error)
    {
        var item = Guardar(estado, sisaOk: false, egesOk);

        var result = await _service.AprobarAsync(item.Id, "ana", "ok");

        Assert.Equal(error ?? string.Empty, result.Error.Code);
        Assert.Equal(error is null ? AutoRegistroEstado.Aprobado : estado, item.Estado);
        Assert.Equal(error is null ? 1 : 0, _profesionales.Items.Count);
    }

    [Fact]
    public async Task Rechazar_CierraElPendienteYAvisaElMotivo()
    {
        var item = Guardar(AutoRegistroEstado.Pendiente, false, false);

        var result = await _service.RechazarAsync(item.Id, "ana", "matricula vencida");

        Assert.Equal(AutoRegistroEstado.Rechazado, result.Value.Estado);
        Assert.Equal((EstadoCuentaMail.Rechazado, "matricula vencida"), Assert.Single(_email.Enviados));
        Assert.Equal("AutoRegistro.NoPendiente", (await _service.RechazarAsync(item.Id, "ana", null)).Error.Code);
        Assert.Equal("AutoRegistro.NoEncontrado", (await _service.RechazarAsync(99, "ana", null)).Error.Code);
    }

    [Fact]
    public async Task Reprocesar_ConDatosCorregidosQueValidanApruebaElCaso()
    {
        var item = Guardar(AutoRegistroEstado.Pendiente, false, false);

        var result = await _service.ReprocesarAsync(item.Id, Reproceso("Eva", "0000", null), "ana");

        Assert.Equal(AutoRegistroEstado.Aprobado, result.Value.Estado);
        Assert.Equal("Eva", Assert.Single(_profesionales.Items.Values).Nombres);
        Assert.Equal(EstadoCuentaMail.Aprobado, Assert.Single(_email.Enviados).Estado);
    }

    [Fact]
    public async Task Reprocesar_ConSisaOkSoloRevalidaEgesYNoTocaLosDatos()
    {
        var item = Guardar(AutoRegistroEstado.Pendiente, sisaOk: true, egesOk: false);

        var result = await _service.ReprocesarAsync(item.Id, Reproceso("Eva", "0000", "1111"), "ana");

        Assert.Equal(AutoRegistroEstado.Pendiente, result.Value.Estado);
        Assert.Equal(("Ana", "5", false), (item.Nombres, item.MatriculaNacionalNro, item.EgesOk));
        Assert.Equal(1, _repo.Updates);
        Assert.Empty(_email.Enviados);
        Assert.Equal("AutoRegistro.NoReprocesable",
            (await _service.ReprocesarAsync(Guardar(AutoRegistroEstado.Aprobado, true, true).Id, Reproceso(null, null, null), "ana")).Error.Code);
    }

    private static ReprocesarAutoRegistroRequest Reproceso(string? nombres, string? matricula, string? auxiliar) =>
        new(nombres, null, null, matricula, null, auxiliar, null, null, null, null, null, null, null);
}
