/*
 * Paciente subclass whose constructor replaces the base Role with Roles.PacienteTemporario and
 * adds a nullable EdadEstimadaProvisional integer.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class PacienteTemporario : Paciente, IEquatable<Paciente>
    {
        public PacienteTemporario() : base(Enums.Roles.Paciente)
        {
            Role = new Entities.Role(Enums.Roles.PacienteTemporario);
        }
        public int? EdadEstimadaProvisional { get; set; }
    }
}
