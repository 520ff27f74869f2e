/*
 * A web user registered under the UsuarioWeb role, linked to a Paciente, with Celular and an
 * active flag.
 */
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    public class UsuarioWeb : Zenmevo.Webfeel.Models.Usuario
    {
        
        public UsuarioWeb() : base(Enums.Roles.UsuarioWeb)
        {

        }

        public Zenmevo.Webfeel.Models.Paciente Paciente { get; set; }
        public string Celular { get; set; }
        public bool Activo { get; set; }
    }
}
