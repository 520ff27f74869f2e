namespace Zenmevo.PrestadoresAPI.Models
{
    /// <summary>
    /// One role of the signed-in person, as carried in the JSON array of the "WebfeelRoles" claim.
    /// </summary>
    public class LoggedPersonRole
    {
        public int RoleID { get; set; }
    }
}
