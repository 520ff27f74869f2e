/*
 * Tests WAController.HasAccess, which takes a rule made of Module|Access parts joined by && and
 * grants access only when each part is met by at least one of the given roles. An unknown role and
 * a null or empty rule give false, and a name that is no module throws. It also runs every rule
 * that Startup declares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using Zenmevo.PrestadoresAPI.Controllers;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.PrestadoresAPI.Tests
{
    public class WAControllerTests
    {
        // Role 1: Read on TareasPendientes (105) and Full on Turnos (44). Role 2: Execute on PuedeVerTodasLasTareas (66).
        private static readonly Dictionary<int, Role> Roles = new Dictionary<int, Role>
        {
            [1] = Rol(1, "<Access id_module='105' v_access='1'/><Access id_module='44' v_access='255'/>"),
            [2] = Rol(2, "<Access id_module='66' v_access='16'/>")
        };

        /// <summary>
        /// Wraps the Access elements in an Accesses root so they parse as one document.
        /// </summary>
        private static Role Rol(int id, string accesses) =>
            new Role { RoleID = id, XmlData = XDocument.Parse("<Accesses>" + accesses + "</Accesses>") };

        /// <summary>
        /// Role 1 alone lacks PuedeVerTodasLasTareas; adding role 2 meets that part, so different
        /// parts may be met by different roles.
        /// </summary>
        [Theory]
        [InlineData(new[] { 1 }, "TareasPendientes|Read", true)]
        [InlineData(new[] { 1 }, "TareasPendientes|Update", false)]
        [InlineData(new[] { 1 }, "TareasPendientes|Read&&PuedeVerTodasLasTareas|Execute", false)]
        [InlineData(new[] { 1, 2 }, "TareasPendientes|Read&&PuedeVerTodasLasTareas|Execute", true)]
        [InlineData(new[] { 3 }, "TareasPendientes|Read", false)]
        [InlineData(new[] { 1 }, null, false)]
        [InlineData(new[] { 1 }, "", false)]
        public void HasAccess_needs_every_part_met_by_some_role(int[] roleIDs, string rule, bool expected)
        {
            Assert.Equal(expected, WAController.HasAccess(roleIDs, Roles, rule));
        }

        [Fact]
        public void HasAccess_throws_on_a_name_that_is_no_module()
        {
            Assert.Throws<ArgumentException>(() => WAController.HasAccess(new[] { 1 }, Roles, "TareasPendientesOtros|Read"));
        }

        [Fact]
        public void Startup_rules_all_parse_and_others_tasks_need_PuedeVerTodasLasTareas()
        {
            // Reads each AppPermissions property's value from Startup.appPermissions and collects
            // all its string properties as rules; each must pass through HasAccess without
            // throwing, whatever the result.
            var rules = typeof(Models.AppPermissions).GetProperties().Select(p => p.GetValue(Startup.appPermissions))
                .SelectMany(m => m.GetType().GetProperties().Where(p => p.PropertyType == typeof(string)).Select(p => (string)p.GetValue(m)));
            foreach (var rule in rules)
            {
                WAController.HasAccess(new[] { 1 }, Roles, rule);
            }

            // Only role 2 grants PuedeVerTodasLasTareas, so only it passes the
            // TareasPendientesOtros rule.
            Assert.True(WAController.HasAccess(new[] { 2 }, Roles, Startup.appPermissions.TareasPendientesOtros.Access));
            Assert.False(WAController.HasAccess(new[] { 1 }, Roles, Startup.appPermissions.TareasPendientesOtros.Access));
        }
    }
}
