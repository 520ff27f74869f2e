/*
 * Creates salted PBKDF2 password hashes and checks passwords against them. HashPassword packs a
 * version byte, a random 16-byte salt and a 32-byte key derived with 1000 iterations into 49 bytes
 * encoded as Base64. VerifyHashedPassword unpacks that layout, derives the key again with the
 * stored salt and compares the bytes with ByteArraysEqual. FindUser loads a user by alias and
 * applies that check.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zenmevo.ValdeRix.Services
{
    public class SecurityService : ServiceWithDbContext
    {
        private WebUsersRepository WebUsersRepository;
        private UsersRepository UsersRepository;
        public SecurityService(DBContext dBContext) : base(dBContext)
        {
            WebUsersRepository = new WebUsersRepository(dBContext);
            UsersRepository = new UsersRepository(dBContext);
        }

        public Usuario FindUser(string alias, string password = null)
        {
            var user = UsersRepository.GetByAlias(alias).SingleOrDefault();
            // Without a password, the alias match is returned with no credential check.
            // SingleOrDefault throws if the alias matches more than one user.
            if (password == null)
            {
                return user;
            }

            if (user != null)
            {
                if (VerifyHashedPassword(user.HashedPassword, password))
                {
                    return user;
                }
            }
            return null;
        }

        public static string HashPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // Produce a version 0 text hash.
            byte[] salt;
            byte[] subkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(password, 16, 1000))
            {
                salt = deriveBytes.Salt;
                subkey = deriveBytes.GetBytes(32);
            }

            // Byte 0 stays 0 as the version, bytes 1 to 16 hold the salt and bytes 17 to 48 the
            // key, so 1 + 16 + 32 = 49 bytes, which Base64 encodes as 68 characters.
            var outputBytes = new byte[49];
            Buffer.BlockCopy(salt, 0, outputBytes, 1, 16);
            Buffer.BlockCopy(subkey, 0, outputBytes, 17, 32);
            return Convert.ToBase64String(outputBytes);
        }

        public static bool VerifyHashedPassword(string hashedPassword, string password)
        {
            if (hashedPassword == null)
            {
                return false;
            }
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // Text that is not valid Base64 throws FormatException instead of returning false.
            byte[] decodedHashedPassword = Convert.FromBase64String(hashedPassword);

            // Wrong length or version header.
            if (decodedHashedPassword.Length != 49 || decodedHashedPassword[0] != 0x00)
            {
                return false;
            }

            // Salt and expected key are read from the same offsets HashPassword writes, and the
            // key is derived again with the same 1000 iterations. Changing the offsets or the
            // iteration count on either side makes existing hashes fail.
            var salt = new byte[16];
            Buffer.BlockCopy(decodedHashedPassword, 1, salt, 0, 16);
            var expectedSubkey = new byte[32];
            Buffer.BlockCopy(decodedHashedPassword, 17, expectedSubkey, 0, 32);

            byte[] actualSubkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(password, salt, 1000))
            {
                actualSubkey = deriveBytes.GetBytes(32);
            }
            return ByteArraysEqual(expectedSubkey, actualSubkey);
        }

        public static bool ByteArraysEqual(byte[] b1, byte[] b2)
        {
            // The same reference, including two nulls, counts as equal. Otherwise both arrays must
            // be non-null, of equal length and equal at every index.
            if (b1 == b2)
            {
                return true;
            }

            if (b1 == null || b2 == null)
            {
                return false;
            }

            if (b1.Length != b2.Length)
            {
                return false;
            }

            for (int i = 0; i < b1.Length; ++i)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
