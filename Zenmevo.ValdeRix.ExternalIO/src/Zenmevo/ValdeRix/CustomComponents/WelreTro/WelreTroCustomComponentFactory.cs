/*
 * Scores appointment agendas by coverage group and turns stored booking restrictions into Regla
 * objects. The factory hands out a ScoringTurnos built on the application's connection factory.
 * ProcesaRegla loads coverage groups from entity relations, keeping them until a different
 * coverage arrives. It then works out slot capacity and counts of citas per group, writes these
 * figures into the schema's Estadistica, and may return a fixed blocking rule. RestriccionTurno
 * writes restriction periods into Reglas dictionary keys, which ChequearAplicaRestriccionTurno
 * reads back to test a booking; the last two methods record or remove a cita through their own
 * short-lived database context.
 */
using Zenmevo.ValdeRix.CustomComponents.Turnos;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.ValdeRix.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.ValdeRix.CustomComponents.WelreTro
{
    public class WelreTroCustomComponentFactory : ICustomComponentsFactory
    {
        public ICustomReglas GetCustomReglas()
        {
            // Each call builds a new instance, so the cached group sets and coverage ID are not
            // shared between components handed out.
            return new ScoringTurnos(AppConfig.Instance.DbConnectionFactory);
        }
    }
    public class ScoringTurnos: ICustomReglas
    {
        /// <summary>
        /// True when the cached coverage belongs to group 2 (B); only then can the group rule
        /// reject a booking.
        /// </summary>
        private bool checarReglaFenrolorGrupos;
        /// <summary>
        /// Coverage whose groups are currently cached; the relations are reloaded only when a call
        /// brings a different EntityID.
        /// </summary>
        private string _coberturaEntityID;

        /// <summary>
        /// The blocking rule is returned only for schemas enabling one of these specialties; other
        /// schemas only record the failed check in Estadistica.
        /// </summary>
        private readonly HashSet<int> especialidadesPruebaFenrolorScoring = new HashSet<int>
        {
            2043317,
        };

        private readonly IDbConnectionFactory _dbConnectionFactory;

        private HashSet<string> CoberturasGrupo1;
        private HashSet<string> CoberturasGrupo2;

        /// <summary>
        /// One shared instance is returned on every rejection, so callers see the same object each
        /// time.
        /// </summary>
        private readonly Regla reglaFicticia = new Regla()
        {
            Mensaje = "No se pueden tomar esos turnos",
            Reglas = new Dictionary<string, object>
            {
                {"habilitar","NO" }
            }
        };

        public ScoringTurnos(IDbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        public Regla ProcesaRegla(Cobertura cobertura, DateTime puntero, AgendaEsquemaDia esquema, IEnumerable<Cita> citasAca, IEnumerable<Regla> reglasEsteEsquema, IEnumerable<Receso> recesos)
        {  
            // No frequency means no slot count can be derived, and without a coverage there is no
            // group to score, so no restriction applies.
            if(
                esquema.Frecuencia == 0
                || cobertura == null )
                return null;

            if (_coberturaEntityID!=cobertura.EntityID)
            {
                _coberturaEntityID = cobertura.EntityID;
                // The context is disposed once the sets are built; the sets and flag persist
                // across later calls on this instance.
                using (var DB = new DBContext(_dbConnectionFactory))
                {
                    var WRepo = new WebfeelRepository(DB);
                    var relations = WRepo.EntityRelations.Get(null, 300, null, 30, "gruposcoring-cobertura");
                    // Group 1 (A) holds the coverages related to one fixed entity, group 2 those
                    // related to three others.
                    CoberturasGrupo1 = new HashSet<string>(relations.Where(r => r.EntityID == "F5EAAFDA-0768-43F7-A073-4E8A2F1903D1").Select(r => r.EntityRelatedID));
                    CoberturasGrupo2 = new HashSet<string>(relations.Where(r => r.EntityID == "BBCFE522-25EC-4630-8694-12AC4B952FDE" || r.EntityID == "C5F1B5AE-4E3B-4509-8B92-57940C07C0D0" || r.EntityID == "3DFF8E75-76A4-4C67-A4B7-2DF34EFA0809"  ).Select(r => r.EntityRelatedID));
                    checarReglaFenrolorGrupos = CoberturasGrupo2.Contains(cobertura.EntityID);
                }
            }

            Regla restriccionReglaGrupos = null; ;

            int cantidadBolsasLibres;
            if (esquema.HayReceso)
            {
                // A schema flagged with a break gets no capacity, which also skips the receso
                // deduction below and leaves capacity at zero in the statistics.
                cantidadBolsasLibres = 0;
            }
            else
            {
                // Slots are counted inclusively: 08:00 to 12:00 every 15 minutes gives 240 / 15 +
                // 1 = 17.
                cantidadBolsasLibres = (int)
                    esquema.HoraHasta.Subtract(esquema.HoraDesde).TotalMinutes / esquema.FrecuenciaDefinida + 1;
            }

            if (cantidadBolsasLibres > 0 && recesos.Any())
            {
                double bolsasLibresPorReceso = 0;
                foreach (var recesoItem in recesos)
                {
                    // A receso with an open end runs to that edge of the schema.
                    var horaHasta = recesoItem.HoraHasta ?? esquema.HoraHasta;
                    var horaDesde = recesoItem.HoraDesde ?? esquema.HoraDesde;
                    bolsasLibresPorReceso = bolsasLibresPorReceso + (
                        (int)horaHasta.Subtract(horaDesde).TotalMinutes / esquema.FrecuenciaDefinida + 1
                    );
                }
                // Each receso's slots are deducted the same inclusive way: 10:00 to 10:30 every 15
                // minutes removes 3, leaving 17 - 3 = 14.
                cantidadBolsasLibres -= (int)bolsasLibresPorReceso;
            }
            var citasAgenda = citasAca.Where(c => c.Sobreturno == false);
            var citasGA = citasAgenda.Where(c => CoberturasGrupo1.Contains(c.Prestaciones?.FirstOrDefault()?.Cobertura?.EntityID));
            // A cita whose first prestación or its coverage is missing yields a null ID, which the
            // set does not contain, so it counts in GB.
            var citasGB = citasAgenda.Where(c => !CoberturasGrupo1.Contains(c.Prestaciones?.FirstOrDefault()?.Cobertura?.EntityID));

            esquema.Estadistica = new Dictionary<string, object>
            {
                { "Grupo", checarReglaFenrolorGrupos ? "B" : "A"},
                { "capacidadAgenda", cantidadBolsasLibres },
                { "realesGA" , citasGA.Count() },
                { "realesGB" , citasGB.Count() }
            };

            // Only the heaviest window rule sets how far back from puntero the scoring period may
            // start.
            var reglaVentana = reglasEsteEsquema
                .Where(r => ReglasAlcance.ReglaVentana(r))
                .OrderByDescending(r => r.Peso).FirstOrDefault();
            if(reglaVentana != null)
            {
                var diasVentana = ReglasAlcance.CalcularDiasVentana(reglaVentana);
                var fechaDesdeLimite = puntero.AddDays(diasVentana*-1);


                // Ascending order picks the earliest real date and time among the non-sobreturno
                // citas.
                var ultimaTomada = citasAgenda
                    .Where(c=> c.Fecha_Real.HasValue && c.Hora_Real.HasValue)
                    .OrderBy(c => c.Fecha_Real.Value.Add(c.Hora_Real?? TimeSpan.Zero)).FirstOrDefault();
                if(ultimaTomada != null)
                {
                    var fechaHoraUltimaTomada = ultimaTomada.Fecha_Real.Value.Add(ultimaTomada.Hora_Real ?? TimeSpan.Zero);
                    
                    // The start is clamped so the scoring period never begins before the window
                    // limit.
                    if (fechaHoraUltimaTomada.CompareTo(fechaDesdeLimite) < 0)
                        fechaHoraUltimaTomada = fechaDesdeLimite;

                    // Days run inclusively to today: a start four days ago gives 5, and a start
                    // later than today gives zero or less, skipping the estimate.
                    int cantidadDiasDesdeIniciaScoring = (DateTime.Today.Subtract(fechaHoraUltimaTomada.Date).Days) + 1;
                    int diasDesdeHoyCalculado = puntero.Subtract(fechaHoraUltimaTomada.Date).Days;

                    if (cantidadDiasDesdeIniciaScoring > 0)
                    {
                        // Each group's rate so far is projected to puntero: 10 GA citas over 5
                        // days with puntero 20 days after the start gives 10 * 20 / 5 = 40.
                        // Math.Round rounds halves to even.
                        var cantidadEstimadaGA = Math.Round(citasGA.Count() * diasDesdeHoyCalculado /(double)cantidadDiasDesdeIniciaScoring, 0);
                        var cantidadEstimadaGB = Math.Round(citasGB.Count() * diasDesdeHoyCalculado /(double)cantidadDiasDesdeIniciaScoring, 0);
                        // GB may use what remains after GA's estimate plus a 5% margin: capacity
                        // 100 gives 100 - 42 = 58.
                        var limiteMaximoGB = (cantidadBolsasLibres - (cantidadEstimadaGA * 1.05));
                        esquema.Estadistica.Add("DesdePrimeroOtorgado", new Dictionary<string, object>
                        {
                            { "fechaPrimeroOtorgado" , fechaHoraUltimaTomada },
                            {"duracionAgenda" , diasDesdeHoyCalculado },
                            {"nroDiaHoy" , cantidadDiasDesdeIniciaScoring },
                            { "promedioDiarioA" , Math.Round(citasGA.Count()/(double)cantidadDiasDesdeIniciaScoring,2) },
                            { "promedioDiarioB" , Math.Round(citasGB.Count()/(double)cantidadDiasDesdeIniciaScoring,2) },
                            { "estimacionGA" , cantidadEstimadaGA },
                            { "estimacionGB" , cantidadEstimadaGB },
                            { "limiteMaxGB" , limiteMaximoGB }
                        });
                        bool apruebaReglaGrupos = true;
                        // The check asks whether one more GB cita still fits: with the limit 58,
                        // 57 booked passes (58 - 58 = 0) but 58 booked fails.
                        if(checarReglaFenrolorGrupos && limiteMaximoGB - (citasGB.Count()+1) < 0)
                        {
                            apruebaReglaGrupos = false;

                            if(especialidadesPruebaFenrolorScoring.Intersect(esquema.EspecialidadesHabilitadas.Select(e=>e.EntRoleID)).Any())
                            {
                                restriccionReglaGrupos = reglaFicticia;
                            }
                        }
                        esquema.Estadistica.Add("ApruebaReglaGrupos", apruebaReglaGrupos);
                    }
                }
            }
            
            // Null unless the group check failed for a test specialty.
            return restriccionReglaGrupos;
        }


        /// <summary>
        /// One Regla is produced per period of each restriction, carrying the dictionary keys that
        /// ChequearAplicaRestriccionTurno reads.
        /// </summary>
        public IEnumerable<Regla> RestriccionTurno(
            DateTime fechaDesde,
            DateTime fechaHasta,
            string empresaID,
            string sedeID,
            int? coberturaID,
            bool soloAgotadas
        )
        {
            using (var db = new DBContext(_dbConnectionFactory))
            {
                var tService = new RestriccionTurnoServices(db.Connection);
                var restriciones = 
                    tService.ObtenerTurnosRestriccion(fechaDesde,fechaHasta,empresaID, sedeID, coberturaID, soloAgotadas);

                var res = new List<Regla>();
                foreach (var restricion in restriciones)
                {
                    foreach (var periodo in restricion.Periodos)
                    {
                        // The message dates use dd-MM-yyyy and point the user to the day after the
                        // period ends.
                        var reglaR = new Regla
                        {
                            DateFrom = periodo.FechaDesde,
                            DateTo = periodo.FechaHasta,
                            Reglas = new Dictionary<string, object>(),
                            Mensaje = $"Turnos agotados para el periodo de " +
                            $"{periodo.FechaDesde.ToString("dd-MM-yyyy") }" +
                            $" a " +
                            $"{periodo.FechaHasta.ToString("dd-MM-yyyy") }" +
                            $", intente revisando a partir del " +
                            $"{periodo.FechaHasta.AddDays(1).ToString("dd-MM-yyyy") }"
                        };

                        reglaR.Reglas.Add("Cobertura", restricion.CoberturaID);
                        reglaR.Reglas.Add("Inclusiones", restricion.Inclusiones);
                        reglaR.Reglas.Add("Exclusiones", restricion.Exclusiones);
                        reglaR.Reglas.Add("IDRegla", restricion.IDRegla);

                        // Empresa-role scopes are read as companies and Sede-role scopes as sites.
                        // An empty list means the rule is not limited on that dimension.
                        reglaR.Reglas.Add("Empresas",
                            periodo.Scopes.Where(x => x.RoleID == (int)Enums.Roles.Empresa).Select(x => x.EntityID).ToList()
                        );

                        reglaR.Reglas.Add("Sedes",
                            periodo.Scopes.Where(x => x.RoleID == (int)Enums.Roles.Sede).Select(x => x.EntityID).ToList()
                        );

                        reglaR.Reglas.Add("IDPeriodo", periodo.IDPeriodo);
                        // Marks the period as full once occupied reaches the allowed amount.
                        reglaR.Reglas.Add("Completa", periodo.CantidadOcupada >= periodo.CantPermitida);

                        res.Add(reglaR);
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Every condition must hold for the restriction to apply; a missing key or a value of
        /// another type relaxes that filter, except for Cobertura.
        /// </summary>
        public bool ChequearAplicaRestriccionTurno(Regla regla, DateTime fechaTurno, string empresaId, string sedeId, int? coberturaID, IEnumerable<int> especialidades, IEnumerable<string> prestaciones)
        {
            // Both ends of the period are inclusive.
            var calzaFechas = fechaTurno >= regla.DateFrom && fechaTurno <= regla.DateTo;

            //alcance o/y empresa y sede
            var restriccionEmpresa = true;
            var empresas = regla.Reglas.ContainsKey("Empresas") && regla.Reglas["Empresas"] != null ? regla.Reglas["Empresas"] as List<string> : null;
            // An empty list or a null company ID leaves the booking unrestricted on that
            // dimension.
            if (empresas != null && empresas.Any() && empresaId != null)
            {
                restriccionEmpresa = empresas.Any(p => p == empresaId);
            }

            var restriccionSede = true;
            var sedes = regla.Reglas.ContainsKey("Sedes") && regla.Reglas["Sedes"] != null ? regla.Reglas["Sedes"] as List<string> : null;
            if (sedes != null && sedes.Any() && sedeId != null)
            {
                restriccionSede = sedes.Any(p => p == sedeId);
            }

            // The coverage must match exactly, so a null coberturaID, a missing key or a non-int
            // value never matches and the rule does not apply.
            var calzaCoberturaId = regla.Reglas.ContainsKey("Cobertura") && regla.Reglas["Cobertura"] != null && regla.Reglas["Cobertura"] as int? == coberturaID;

            var inclusiones = regla.Reglas.ContainsKey("Inclusiones") && regla.Reglas["Inclusiones"] != null ? regla.Reglas["Inclusiones"] as List<RestriccionTurnoInclusion> : null;
            var calzaPresta = true;
            // With both lists non-empty, the booking matches if any of its prestaciones is listed
            // as an inclusion.
            if(inclusiones != null && inclusiones.Any() && prestaciones.Any())
            {
                calzaPresta = prestaciones.Any(p => inclusiones.Any(i=>i.EntityID == p));
            }
            var exclusiones = regla.Reglas.ContainsKey("Exclusiones") && regla.Reglas["Exclusiones"] != null ? regla.Reglas["Exclusiones"] as List<RestriccionTurnoExclusion> : null;
            var calzaEspe = true;
            if(exclusiones != null && exclusiones.Any() && especialidades.Any())
            {
                // Any specialty listed as an exclusion lifts the restriction from the booking.
                calzaEspe = !especialidades.Any(p => exclusiones.Any(i => i.EntRoleID == p));
            }

            return calzaFechas && restriccionEmpresa && restriccionSede && calzaCoberturaId && calzaPresta && calzaEspe;
        }

        /// <summary>
        /// Opens and disposes its own context, so each call runs on a separate connection.
        /// </summary>
        public void InsertCitaRestriccion(int idRegla, int idPeriodo, int idCIta)
        {
            using (var db = new DBContext(_dbConnectionFactory))
            {
                var tService = new RestriccionTurnoServices(db.Connection);
                tService.InsertarCitaRestriccion(idRegla, idPeriodo, idCIta);
            }
        }

        /// <summary>
        /// Uses its own short-lived context in the same way as InsertCitaRestriccion.
        /// </summary>
        public void EliminarCitaDeContadorRestricciones(int idCIta)
        {
            using (var db = new DBContext(_dbConnectionFactory))
            {
                var tService = new RestriccionTurnoServices(db.Connection);
                tService.EliminarCitaDeContadorRestricciones(idCIta);
            }
        }
    }
}
