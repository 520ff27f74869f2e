/*
 * Checks how a Role reads module rights from its XmlData, and how ModuleValideAccess splits an
 * access value and a valide value into separate rights for each flag. The stored value 5 for
 * module 105 (TareasPendientes) reads back as Read plus Update, and HasAccess compares that
 * against the combination asked for.
 */
using System.Xml.Linq;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Modules;

namespace Zenmevo.Webfeel.Models.Tests
{
    public class RoleAccessTests
    {
        // As stored in the Roles table's XmlData: one Access element per module, v_access holding AccessTypes bits.
        private static readonly Role role = new Role
        {
            XmlData = XDocument.Parse("<Role><Accesses><Access id_module=\"105\" v_access=\"5\"/></Accesses></Role>")
        };

        [Theory]
        [InlineData(WebfeelModule.TareasPendientes, AccessTypes.Read | AccessTypes.Update, true)]
        [InlineData(WebfeelModule.TareasPendientes, AccessTypes.Read | AccessTypes.Add, false)]
        [InlineData(WebfeelModule.Agenda, AccessTypes.Read, false)]
        public void Role_grants_a_module_right_only_when_its_stored_flags_hold_every_requested_bit(WebfeelModule module, AccessTypes accessType, bool expected)
        {
            // With 5 stored, Read|Update is fully held, while Read|Add fails because Add is
            // missing; Agenda has no Access element at all.
            Assert.Equal(expected, role.HasAccess(module, accessType));
        }

        [Fact]
        public void Module_missing_from_the_role_reads_as_None()
        {
            Assert.Equal(AccessTypes.Read | AccessTypes.Update, role.GetAccess(WebfeelModule.TareasPendientes));
            Assert.Equal(AccessTypes.None, role.GetAccess(WebfeelModule.Agenda));
        }

        // Flags in the order None, Read, Add, Update, Remove, Execute, Full: T granted, F offered but not granted, - not offered.
        [Theory]
        [InlineData(5, 7, "FTFT---")]
        [InlineData(0, 0, "T------")]
        [InlineData(0, 255, "TFFFFFF")]
        [InlineData(31, 255, "FTTTTTF")]
        [InlineData(255, 255, "FFFFFFT")]
        [InlineData(-1, 3, "FFF----")]
        [InlineData(5, 95, "FTFTFF-")]
        public void ModuleValideAccess_turns_access_and_valide_flags_into_rights(int access, int valide, string expected)
        {
            // As the cases show, a flag that the valide value does not offer comes back null, and
            // an access of -1 grants nothing, even among the offered flags.
            var p = new ModuleValideAccess(access, valide, "Modulo", 105).Access;
            var flags = new[] { p.None, p.Read, p.Add, p.Update, p.Remove, p.Execute, p.Full };
            // For example, access 31 with valide 255 grants Read through Execute but not Full, and
            // None is granted in the cases where access is 0.
            Assert.Equal(expected, string.Concat(flags.Select(f => f == null ? '-' : f.Value ? 'T' : 'F')));
        }
    }
}
