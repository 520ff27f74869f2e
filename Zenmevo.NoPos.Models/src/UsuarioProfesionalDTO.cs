/*
 * Carries a Webfeel Usuario and Agendable together with sequences of Sede and Especialidad; it has
 * no logic of its own.
 */
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models
{
    public class UsuarioProfesionalDTO
    {
        public Usuario Usuario { get; set; }
        public Agendable Agendable { get; set; }
        public IEnumerable<Sede> Sedes { get; set; }
        public IEnumerable<Especialidad> Especialidades { get; set; }
    }
}
