/*
 * Person plus alias, email, mobile phone and an optional active flag, converted to and from
 * UsuarioWeb.
 */
namespace Zenmevo.NoPos.Models.Persons
{
    /// <summary>
    /// Usuario
    /// </summary>
    public class User : Person
    {
        public string Alias { get; set; }
        public string Email { get; set; }
        public string MobilePhone { get; set; }
        public bool? IsActive { get; set; }
    }
}
