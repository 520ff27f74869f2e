using System.Data;
using Zenmevo.Webfeel.IO.Facturacion;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Facturacion;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.IO.Tests
{
    // What the IO classes send to SQL Server, read from a recording connection: no server runs here.
    public class ConsultasTests
    {
        private readonly ConexionGrabada conexion = new();

        // A search by sites alone still has a WHERE for the site filter to follow.
        [Fact]
        public void A_cita_search_by_sites_alone_puts_the_site_filter_in_a_where()
        {
            new CitasIO(conexion).Get(new CriterioBuscaCitasDTO { Sedes = new List<int> { 3, 7 } });

            Assert.Contains("WHERE 1 = 1 AND AE.[ID_SEDE_NUM] IN (3,7)", conexion.Comandos.Single().CommandText);
        }

        // The count binds the cita's form of attention, and the search compares the schedule's
        // form with the schedule filter's own value.
        [Fact]
        public void Forma_de_atencion_filters_bind_their_own_values()
        {
            var citas = new CitasIO(conexion);
            conexion.Respuesta = _ => ConexionGrabada.Fila(0);
            citas.GetCount(new CriterioBuscaCitasDTO { CitaFormaAtencion = 1 });
            Assert.Equal(1, conexion.Parametro("CitaFormaAtencion"));

            conexion.Respuesta = _ => new DataTable();
            citas.Get(new CriterioBuscaCitasDTO { TraerDatos = TraerDatos.Esquemas, CitaFormaAtencion = 1, EsquemaFormaAtencion = 2 });
            Assert.Equal(2, conexion.Parametro("EsquemaFormaAtencion"));
        }

        // Citas without a state (Asignado) are still asked for when the same criterio is used a
        // second time, also when that is the only state asked for.
        [Fact]
        public void A_state_filter_with_null_keeps_stateless_citas_on_every_query()
        {
            var criterio = new CriterioBuscaCitasDTO { estados = new[] { CitaEstados.Asignado, "A" } };
            var soloAsignadas = new CriterioBuscaCitasDTO { estados = new[] { CitaEstados.Asignado } };
            conexion.Respuesta = _ => ConexionGrabada.Fila(0);

            foreach (var c in new[] { criterio, criterio, soloAsignadas, soloAsignadas })
            {
                new CitasIO(conexion).GetCount(c);
            }

            Assert.All(conexion.Comandos, c => Assert.Contains("ESC_ESTADO_CITA IS NULL", c.CommandText));
            Assert.Equal("A", conexion.Parametros[1]["estados1"]);
        }

        [Fact]
        public void A_cita_without_real_hour_is_stored_without_one()
        {
            new CitasIO(conexion).Insert(new Cita { Agenda = new Agenda { ID = 4 }, Fecha = new DateTime(2026, 5, 4), Hora = new TimeSpan(10, 30, 0) });

            Assert.Equal(DBNull.Value, conexion.Parametro("Hora_Real"));
        }

        [Fact]
        public void A_patient_without_a_cita_now_has_no_current_sede()
        {
            Assert.Null(new CitasIO(conexion).GetSedeDelTurnoActual(15));
        }

        // A session search that asks for no extra data still joins the tables of the columns it
        // always selects, and a session row without exception carries no exception.
        [Fact]
        public async Task An_occupation_only_session_search_joins_what_it_selects()
        {
            conexion.Respuesta = _ =>
            {
                var tabla = new DataTable();
                tabla.Columns.Add("IdSesion", typeof(int));
                tabla.Columns.Add("IdSesionExcepcion1", typeof(string));
                tabla.Columns.Add("IdSesionExcepcion", typeof(int));
                tabla.Rows.Add(7, "1", DBNull.Value);
                tabla.Rows.Add(8, "1", 30);
                return tabla;
            };

            var sesiones = await new SesionesIO(conexion).Search(new CriterioBuscaSesiones { TraerDatos = TraerDatosSesiones.SoloOcupacion });

            var sql = conexion.Comandos.Single().CommandText;
            Assert.Contains("LEFT JOIN Person ", sql);
            Assert.Contains("LEFT  join Services serv", sql);
            Assert.Empty(sesiones.First(s => s.IdSesion == 7).Excepciones);
            Assert.Equal(30, Assert.Single(sesiones.First(s => s.IdSesion == 8).Excepciones).IdSesionExcepcion);
        }

        [Fact]
        public void FactPlan_reads_and_writes_in_the_transaction_it_was_built_with()
        {
            var transaccion = conexion.BeginTransaction();
            var planes = new FactPlanIO(conexion, transaccion);

            planes.Search("P1", "S1", new DateTime(2026, 1, 1), new DateTime(2026, 2, 1)).ToList();
            planes.Insert(new FactPlan { IdPlanFacturacion = "F1" });

            Assert.All(conexion.Comandos, c => Assert.Same(transaccion, c.Transaction));
        }

        // With the generic key table present, a conjunctive search by name and sex still applies
        // both filters.
        [Fact]
        public void A_conjunctive_patient_search_by_sex_keeps_its_filters_with_generic_keys()
        {
            conexion.Respuesta = c => c.CommandText.Contains("INFORMATION_SCHEMA") ? ConexionGrabada.Fila(1) : new DataTable();

            new PacienteIO(conexion, new DatosPersonalesXmlPaths()).Search(fullName: "Perez-Ana", busquedaConjuntiva: true, sexo: "F");

            Assert.Contains("HAVING COUNT(*) = 2", conexion.Comandos.Last().CommandText);
            Assert.Equal("F", conexion.Parametro("Sexo"));
        }
    }
}
