/*
 * Tests two conversions kept beside the models: turning flat site, reception and desk rows into a
 * tree linked to its parents, and mapping a pair of roles to the relation type stored for it, with
 * null where no mapping applies.
 */
using Zenmevo.Webfeel.DTOs;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.IO.Tests
{
    public class ModeloTests
    {
        /// <summary>
        /// Builds one flat row per desk, with each description made of its id prefixed by S, R or
        /// P, so the tree's text can be checked against the ids.
        /// </summary>
        private static SedesRecepcionesPuestosDTO Fila(int sede, int recep, int puesto) =>
            new SedesRecepcionesPuestosDTO { SedeId = sede, SedeDescrip = "S" + sede, RecepId = recep, RecepDescrip = "R" + recep, PuestoId = puesto, PuestoDescrip = "P" + puesto, PuestoTipo = "PUESTO" };

        [Fact]
        public void ToEspacioFisico_builds_the_site_reception_desk_tree()
        {
            // Site 1 has reception 10 (desks 100 and 101) and reception 11 (desk 102); site 2 has
            // reception 20 with desk 200.
            var sedes = SedesRecepcionesPuestosDTO.ToEspacioFisico(new[] { Fila(1, 10, 100), Fila(1, 10, 101), Fila(1, 11, 102), Fila(2, 20, 200) }).ToList();

            Assert.Equal(new[] { 1, 2 }, sedes.Select(s => s.ID));
            var recep = sedes[0].Hijos.First();
            Assert.Equal(new[] { 10, 11 }, sedes[0].Hijos.Select(r => r.ID));
            // A reception keeps its site's id as IdPadre and the site object itself as Padre.
            Assert.Equal(("R10", 1), (recep.Descripcion, recep.IdPadre!.Value));
            Assert.Same(sedes[0], recep.Padre);
            Assert.Equal(new[] { "P100", "P101" }, recep.Hijos.Select(p => p.Descripcion));
            Assert.All(recep.Hijos, p => Assert.Same(recep, p.Padre));
        }

        // The relation type under which a company or an external system links each role.
        [Theory]
        [InlineData(Roles.Usuario, Roles.Empresa, "Usuario_permiso_empresa")]
        [InlineData(Roles.PacienteTemporario, Roles.Empresa, "Sede_Paciente")]
        [InlineData(Roles.Usuario, Roles.SistemaExterno, "External_Usuario")]
        [InlineData(Roles.Profesional, Roles.Empresa, null)]
        public void GetRelationType_maps_role_pairs_to_stored_relation_types(Roles relacionado, Roles rol, string? esperado)
        {
            Assert.Equal(esperado, EntityRelationIO.GetRelationType(relacionado, rol));
        }
    }
}
