/*
 * Declares user persistence operations that report outcomes through Result wrappers: lookup by
 * email-or-username or by id, login bookkeeping, password updates, issuing and validating reset
 * tokens, a device-fingerprint check over a window in minutes, and registering a profesional with
 * a person id, user types and an optional provincial registry.
 */
using Backoffice.Domain.Common.Primitives;
using Backoffice.Domain.Entities;

namespace Backoffice.Application.Abstractions.Repositories;

public interface IUserRepository
{
    Task<Result<User>> GetByEmailOrUsernameAsync(string emailOrUsername, CancellationToken ct = default);
    Task<Result<User>> GetByIdAsync(int userId, CancellationToken ct = default);
    Task<Result> UpdateLoginInfoAsync(DateTime? lastLogin, bool resetFailedAttempts, CancellationToken ct = default);
    Task<Result> UpdatePasswordAsync(int userId, string newPasswordHash, CancellationToken ct = default);
    Task<Result<ResetTokenResult>> GenerateResetTokenAsync(string email, CancellationToken ct = default);
    Task<Result<User>> ValidateResetTokenAsync(string token, CancellationToken ct = default);
    Task<Result<bool>> DeviceFingerprintIsValidAsync(
        string password,
        int windowMinutes,
        CancellationToken ct = default);
    Task<Result<ProfesionalRegistroResult>> RegisterProfesionalWithTokenAsync(
        string email,
        string password,
        int personId,
        IEnumerable<int> tiposUsuario,
        string? registroProvincial,
        CancellationToken ct = default);
}

/// <summary>
/// Pairs the email a reset token was issued for with the token, as returned by
/// GenerateResetTokenAsync.
/// </summary>
public sealed record ResetTokenResult(string Email, string Token);

/// <summary>
/// Returned by RegisterProfesionalWithTokenAsync; EntityId is a string while EntRoleId is numeric.
/// </summary>
public sealed record ProfesionalRegistroResult(
    string EntityId,
    int EntRoleId);
