/*
 * Image access contract: a per-patient all-studies flag and an async token refresh that returns
 * the token with its expiry.
 */
using System;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Services
{
    public interface IImagesTokenService
    {
        bool ObtenerFlagAllStudies(int paciente);
        Task<(string token, DateTime fechaVto)> RefreshTokenAsync(int entRoleID, string studyId);
    }
}
