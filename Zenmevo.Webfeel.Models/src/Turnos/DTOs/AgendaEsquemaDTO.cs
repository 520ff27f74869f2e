/*
 * Flattens an agenda and one of its schemas into a single row, and rebuilds them from it. ToAgenda
 * builds an Agenda with its site, at most one agendable and up to three specialties. ToEsquema
 * builds the schema with its physical space and optional settings. FromAgenda goes the other way
 * for the agenda part only and leaves the schema fields at their defaults. The row holds one
 * agendable and up to three specialties, so the two directions only match for agendas within those
 * limits.
 */
using System;
using System.Linq;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos.DTOs;

namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    public class AgendaEsquemaDTO
    {

        //Para agenda
        public int AgendaId { get; set; }

        public int SedeId { get; set; }
        public string SedeDescrip { get; set; }
        public string SedeEntityID { get; set; }
        public string SedeConsolidatedXml { get; set; }

        /// <summary>
        /// When null, ToAgenda adds no agendable.
        /// </summary>
        public int? AgendableId { get; set; }
        public string AgendableNames { get; set; }
        public string AgendableSurnames { get; set; }
        public string AgendableEntityID { get; set; }

        public DateTime? AgendableDateFrom { get; set; }

        public DateTime? AgendableDateTo { get; set; }

        /// <summary>
        /// Nullable, but ToAgenda reads .Value, so it must be set before that call.
        /// </summary>
        public int? EspecialidadId { get; set; }

        /// <summary>
        /// For the second and third specialties, both null and 0 mean the slot is empty in
        /// ToAgenda.
        /// </summary>
        public int? Especialidad2Id { get; set; }

        public int? Especialidad3Id { get; set; }

        public string EspecialidadDescrip { get; set; }

        public string Especialidad2Descrip { get; set; }

        public string Especialidad3Descrip { get; set; }

        public string EspecialidadEntityID { get; set; }

        public string Especialidad2EntityID { get; set; }

        public string Especialidad3EntityID { get; set; }

        public int AgeFrecuencia { get; set; }

        public DateTime? AgeVigenciaDesde { get; set; }

        public DateTime? AgeVigenciaHasta { get; set; }

        //Esquema
        public int EsquemaId { get; set; }


        public int DiaSemana { get; set; }

        public int? EsqFrecuencia { get; set; }


        public string EspacioFisicoDescrip { get; set; }

        public string EspacioFisicoCodigo { get; set; }

        public int? EspacioFisicoId { get; set; }

        public TimeSpan HoraDesde { get; set; }

        public TimeSpan HoraHasta { get; set; }

        public DateTime? EsqVigenciaDesde { get; set; }

        public DateTime? EsqVigenciaHasta { get; set; }

        public int? Sobreturnos { get; set; }

        public int? FormaAtencion { get; set; }
        /// <summary>
        /// Adds to agenda.Agendables and agenda.Especialidades without creating them, so Agenda
        /// must already provide those collections.
        /// </summary>
        public Agenda ToAgenda()
        {
            var agenda = new Agenda()
            {
                ID = AgendaId,
                Sede = new Sede()
                {
                    EntRoleID = SedeId,
                    EntityID = SedeEntityID,
                    ConsolidatedXml = SedeConsolidatedXml
                },

                DateFrom = AgeVigenciaDesde,
                DateTo = AgeVigenciaHasta,
                Frecuencia = AgeFrecuencia,
            };

            if (AgendableId != null)
            {
                agenda.Agendables.Add(new Agendable()
                {
                    EntRoleID = AgendableId.Value,
                    EntityID=AgendableEntityID,
                    Names=AgendableNames,
                    SurNames=AgendableSurnames,
                    DateFrom=AgendableDateFrom,
                    DateTo= AgendableDateTo
                });
            }
           
            // EspecialidadId.Value throws InvalidOperationException when it is null, so a first
            // specialty is always required.
            agenda.Especialidades.Add(new Especialidad()
            {
                EntRoleID = EspecialidadId.Value,
                EntityID=EspecialidadEntityID,
                Description=EspecialidadDescrip,
            });

            // Example: Especialidad2Id 0 and Especialidad3Id 7 give two specialties, the first one
            // and the third.
            if (Especialidad2Id != null && Especialidad2Id != 0)
            {
                agenda.Especialidades.Add(new Especialidad()
                {
                    EntRoleID = Especialidad2Id.Value,
                    EntityID = Especialidad2EntityID,
                    Description = Especialidad2Descrip,
                });
            }
            if (Especialidad3Id != null && Especialidad3Id != 0)
            {
                agenda.Especialidades.Add(new Especialidad()
                {
                    EntRoleID = Especialidad3Id.Value,
                    EntityID = Especialidad3EntityID,
                    Description = Especialidad3Descrip,
                });
            }

            return agenda;
        }

        /// <summary>
        /// Optional values are copied only when they are set, so Esquema keeps its own defaults for
        /// the rest. EspacioFisico stays unset when there is no EspacioFisicoId.
        /// </summary>
        public Esquema ToEsquema()
        {
            var esquema = new Esquema() { ID = EsquemaId };
            if (EspacioFisicoId.HasValue)
            {
                esquema.EspacioFisico = new EspacioFisico
                {
                    ID = EspacioFisicoId.Value,
                    Descripcion = EspacioFisicoDescrip,
                    Codigo = EspacioFisicoCodigo,
                };
            }
            esquema.DiaSemana = DiaSemana;
            esquema.HoraDesde = HoraDesde;
            esquema.HoraHasta = HoraHasta;

            if (EsqVigenciaDesde.HasValue)
                esquema.DateFrom = EsqVigenciaDesde;

            if (EsqVigenciaHasta.HasValue)
                esquema.DateTo = EsqVigenciaHasta;

            if (EsqFrecuencia.HasValue)
                esquema.Frecuencia = EsqFrecuencia;

            if (Sobreturnos.HasValue)
                esquema.Sobreturnos = Sobreturnos;

            if (FormaAtencion.HasValue)
                esquema.FormaAtencion = FormaAtencion;


            return esquema;
        }

        /// <summary>
        /// Requires a non-null Sede and at least one specialty. Specialties past the third are
        /// dropped.
        /// </summary>
        public static AgendaEsquemaDTO FromAgenda(Agenda agenda)
        {
            if (agenda == null)
                throw new ArgumentNullException(nameof(agenda));

            var dto = new AgendaEsquemaDTO
            {
                AgendaId = agenda.ID,
                SedeId = agenda.Sede.EntRoleID,
                SedeDescrip = agenda.Sede.Description,
                SedeEntityID = agenda.Sede.EntityID,
                AgeVigenciaDesde = agenda.DateFrom,
                AgeVigenciaHasta = agenda.DateTo,
                AgeFrecuencia = agenda.Frecuencia
            };
            // Single throws when the agenda has zero agendables or more than one.
            var agendable = agenda.Agendables.Single();
           
                dto.AgendableId = agendable.EntRoleID;
                dto.AgendableNames = agendable.Names;
                dto.AgendableSurnames = agendable.SurNames;
                dto.AgendableEntityID = agendable.EntityID;
                
           

            // An empty specialty list makes this index fail.
            var especialidad = agenda.Especialidades[0];

            dto.EspecialidadId = especialidad.EntRoleID;
            dto.EspecialidadDescrip = especialidad.Description;
            dto.EspecialidadEntityID = especialidad.EntityID;

            // Example: three specialties fill all three slots, and a fourth would be ignored.
            if (agenda.Especialidades.Count >= 2)
            {
                var especialidad2 = agenda.Especialidades[1];
                dto.Especialidad2Id = especialidad2.EntRoleID;
                dto.Especialidad2Descrip = especialidad2.Description;
                dto.Especialidad2EntityID = especialidad2.EntityID;
            }


            if (agenda.Especialidades.Count >= 3)
            {
                var especialidad3 = agenda.Especialidades[2];
                dto.Especialidad3Id = especialidad3.EntRoleID;
                dto.Especialidad3Descrip = especialidad3.Description;
                dto.Especialidad3EntityID = especialidad3.EntityID;
            }

            return dto;
        }


    }
}
