using System.Data;
using System.Globalization;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.ValdeRix.Config;
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Services.Turnos;
using Zenmevo.Webfeel.IO.Tests;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.ValdeRix.Tests
{
    // AppConfig is one per process, so everything that sets it stays in this class.
    public class AppConfigTests
    {
        private static WebfeelSettings Settings() => new WebfeelSettings
        {
            RoleXmlDefinitions = new RoleXmlDefinitions
            {
                AgendableQx = new AgendableQxXmlDefinition
                {
                    MatriculaTipo = "AgendableQx/Tipo_Matricula",
                    MatriculaNro = "AgendableQx/Nro_Matricula",
                    FechaVencimientoInscripcionSSS = "AgendableQx/FechaVencimientoSSS"
                },
                Cobertura = new CoberturaXmlDefinition
                {
                    Description = "CLIENTES/DENOMINACION", IDCondicionIVA = "CLIENTES/IVA", Cuit = "CLIENTES/CUIT",
                    Direccion = "CLIENTES/DIRECCION", RazonSocial = "CLIENTES/RAZON", Telefono = "CLIENTES/TEL",
                    Provincia = "CLIENTES/PROV", CantMaxMedicamentosReceta = "CLIENTES/MAXMED", UsaToken = "CLIENTES/TOKEN",
                    IDTipoFacturacion = "CLIENTES/FACT", UsaPad = "CLIENTES/PAD", EsCopago = "CLIENTES/COPAGO",
                    TieneExcepcion = "CLIENTES/EXCEPCION"
                },
                Profesional = new ProfesionalXmlDefinition
                {
                    MatriculaTipo = "Profesional/Tipo_Matricula",
                    MatriculaNro = "Profesional/Nro_Matricula",
                    DNI = "Profesional/DNI",
                    CodProfesionalSisa = "Profesional/CodProfesionalSisa",
                    IdProfesionalEges = "Profesional/IdProfesionalEges",
                    MatriculaNacionalAuxiliar = "Profesional/MatriculaNacionalAuxiliar",
                    MatriculaProvincialAuxiliar = "Profesional/MatriculaProvincialAuxiliar",
                    EstadoRegistro = "Profesional/EstadoRegistro",
                    FechaSolicitud = "Profesional/FechaSolicitud",
                    FechaAprobacion = "Profesional/FechaAprobacion"
                },
                Usuario = new UsuarioXmlDefinition
                {
                    Alias = "Usuario/Alias",
                    Email = "Usuario/Email",
                    Clave = "Usuario/Clave",
                    ActivationToken = "Usuario/ActivationToken",
                    RefreshToken = "Usuario/RefreshToken"
                }
            }
        };

        private static void Start() =>
            AppConfig.Instance.Set(new SqlConnectionFactory("Server=127.0.0.1;Database=WebfeelHC"), "1", "Backoffice", Settings());

        // The Backoffice's startup: the static AutoMapper configuration and the role mappers are
        // built, and with no plug-in named the factory is NoExternalIO; a missing settings section
        // stops the start.
        [Fact]
        public void Set_builds_the_mappers_and_the_default_external_factory()
        {
            Assert.Throws<ArgumentNullException>(() => AppConfig.Instance.Set(null, "1", "Backoffice", null));
            Start();

            Assert.IsType<NoExternalIO>(AppConfig.Instance.ExternalIOFactory);
            Assert.False(AppConfig.Instance.HayExternalIO);
            var profesional = AppConfig.Mappers.Profesional(new PersonRole(Enums.Roles.Profesional)
            {
                EntityID = "E1",
                ConsolidatedXml = "<Profesional><Nro_Matricula>123;456</Nro_Matricula></Profesional>"
            });
            Assert.Equal("E1", profesional.EntityID);
            Assert.Equal("123;456", profesional.MatriculaNro);
        }

        // Registration writes the professional's and the user's fields at the configured paths and
        // reads them back unchanged; an optional field left empty is written nowhere and read as null.
        [Fact]
        public void Profesional_and_usuario_fields_round_trip_through_their_xml()
        {
            Start();
            var solicitud = new DateTime(2024, 3, 4, 10, 0, 0, DateTimeKind.Utc);
            var xml = AppConfig.Mappers.ProfesionalGenerateXML(new Profesional
            {
                EntityID = "E1", SurNames = "Pérez", Names = "Ana", DOB = new DateTime(1980, 1, 2),
                MatriculaTipo = "1;2", MatriculaNro = "123;456", DNI = "20111222", CodProfesionalSisa = "S9",
                MatriculaNacionalAuxiliar = "N7", MatriculaProvincialAuxiliar = "P8", EstadoRegistro = "Pendiente",
                FechaSolicitud = solicitud
            });

            Assert.Equal("123;456", XDocument.Parse(xml).XPathSelectElement("Profesional/Nro_Matricula")!.Value);
            Assert.Null(XDocument.Parse(xml).XPathSelectElement("Profesional/IdProfesionalEges"));
            var p = AppConfig.Mappers.ProfesionalParseXML(new Profesional { ConsolidatedXml = xml });
            Assert.Equal(("1;2", "123;456", "20111222", "S9", "N7", "P8", "Pendiente"),
                (p.MatriculaTipo, p.MatriculaNro, p.DNI, p.CodProfesionalSisa, p.MatriculaNacionalAuxiliar, p.MatriculaProvincialAuxiliar, p.EstadoRegistro));
            Assert.Equal(solicitud, p.FechaSolicitud);
            Assert.Null(p.IdProfesionalEges);
            Assert.Null(p.FechaAprobacion);

            var u = AppConfig.Mappers.UsuarioParseXML(new Usuario
            {
                ConsolidatedXml = AppConfig.Mappers.UsuarioGenerateXML(new Usuario { Alias = "aperez", Email = "ana@example.org", HashedPassword = "hash", ActivationToken = "tok" })
            });
            Assert.Equal(("aperez", "ana@example.org", "hash", "tok"), (u.Alias, u.Email, u.HashedPassword, u.ActivationToken));
        }

        // An insurer saved with its exception flag set reads it back set.
        [Fact]
        public void Cobertura_exception_flag_round_trips_through_its_xml()
        {
            Start();
            var xml = AppConfig.Mappers.CoberturaGenerateXML(new Cobertura { Description = "OS", TieneExcepcion = true });

            Assert.True(AppConfig.Mappers.CoberturaParseXML(new Cobertura { ConsolidatedXml = xml }).TieneExcepcion);
        }

        // Updating the profile of an agendable that does not exist fails, and the context it ran
        // on is left with no transaction open (a recording connection stands in for SQL Server).
        [Fact]
        public async Task A_failed_profile_update_leaves_no_transaction_open()
        {
            Start();
            var conexion = new ConexionGrabada { Respuesta = c => c.CommandText.Contains("INFORMATION_SCHEMA") ? ConexionGrabada.Fila(0) : new DataTable() };
            using var contexto = new DBContext(conexion, null!);

            await Assert.ThrowsAsync<InvalidOperationException>(() => new PersonRepository(contexto).UpdateMOLI(new Person { Names = "Ana" }, 404, null, null));

            Assert.Null(contexto.Transaction);
        }

        // With a plug-in whose bookings replace the local ones, a booking it fails to make is an
        // error, and a transfer to such a booking does not go on to cancel the old cita (a cancel
        // writes at least its log row).
        [Fact]
        public void A_failed_external_booking_is_an_error_and_cancels_nothing()
        {
            var settings = Settings();
            settings.ExternalIOAssembly = typeof(ReemplazaTurnosLocales).Assembly.GetName().Name;
            settings.ExternalIOFactoryType = typeof(ReemplazaTurnosLocales).FullName;
            AppConfig.Instance.Set(new SqlConnectionFactory("Server=127.0.0.1;Database=WebfeelHC"), "1", "Backoffice", settings);
            var citaVieja = new DataTable();
            citaVieja.Columns.Add("ID_CITA_NUM", typeof(int));
            citaVieja.Rows.Add(7);
            var conexion = new ConexionGrabada { Respuesta = c => c.CommandText.Contains("ID_CITA_NUM") ? citaVieja : new DataTable() };
            using var contexto = new DBContext(conexion, null!);
            var citas = new CitasService(contexto);

            Assert.False(citas.TomarTurno(new Cita()).success);
            var enviados = conexion.Comandos.Count;
            Assert.False(citas.Transferir(7, new Cita(), null, "ana").success);
            Assert.DoesNotContain(conexion.Comandos.Skip(enviados), c => c.CommandText.Contains("UPDATE") || c.CommandText.Contains("INSERT"));
        }

        // Its bookings replace the local ones, and it has no system to book them in.
        public class ReemplazaTurnosLocales : NoExternalIO
        {
            public override TurnosExternalServices GetTurnosExternalServices(DBContext webfeelDbContext) => new Servicios(webfeelDbContext);

            private sealed class Servicios : TurnosExternalServicesNoExternalIO
            {
                public Servicios(DBContext webfeelDbContext) : base(webfeelDbContext) { }
                public override bool ReemplazaTurnosLocales(Cita turno) => true;
            }
        }

        // A surgical agendable's expiry date saved and read back on a server running in en-US
        // keeps its day and month.
        [Fact]
        public void AgendableQx_date_round_trips_under_another_culture()
        {
            Start();
            var cultura = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                var xml = AppConfig.Mappers.AgendableQxGenerateXML(new AgendableQx { MatriculaNacionalNro = "123", FechaVencimientoInscripcionSSS = new DateTime(2024, 3, 4) });

                var a = AppConfig.Mappers.AgendableQxParseXML(new AgendableQx { ConsolidatedXml = xml }, false);
                Assert.Equal(new DateTime(2024, 3, 4), a.FechaVencimientoInscripcionSSS);
            }
            finally
            {
                CultureInfo.CurrentCulture = cultura;
            }
        }
    }
}
