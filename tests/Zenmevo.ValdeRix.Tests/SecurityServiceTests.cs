using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.Tests
{
    public class SecurityServiceTests
    {
        // The Backoffice's password hasher: a hash verifies its own password only, each hash has
        // its own salt, and a missing or malformed stored hash never verifies.
        [Fact]
        public void A_hash_verifies_only_its_password()
        {
            var hash = SecurityService.HashPassword("Clave-123");

            Assert.True(SecurityService.VerifyHashedPassword(hash, "Clave-123"));
            Assert.False(SecurityService.VerifyHashedPassword(hash, "clave-123"));
            Assert.NotEqual(hash, SecurityService.HashPassword("Clave-123"));
            Assert.False(SecurityService.VerifyHashedPassword(null, "Clave-123"));
            Assert.False(SecurityService.VerifyHashedPassword(Convert.ToBase64String(new byte[48]), "Clave-123"));
        }
    }
}
