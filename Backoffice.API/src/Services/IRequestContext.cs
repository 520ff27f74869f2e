namespace Backoffice.API.Services
{
    /// <summary>
    /// The signed-in user of the current request, read from the token's claims.
    /// </summary>
    public interface IRequestContext
    {
        /// <summary>
        /// The user name as recorded in the audit; null when the request has no user.
        /// </summary>
        string? GetActorUsername();

        /// <summary>
        /// The backoffice user id; null when the token carries none that parses.
        /// </summary>
        long? GetUserId();
    }
}
