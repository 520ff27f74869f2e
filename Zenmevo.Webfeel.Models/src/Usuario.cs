/*
 * A user role built on a person role, with alias, email, Clave and tokens. Equality extends the
 * base person comparison with Alias, and the hash combines the base hash with Alias.
 */
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public class Usuario : PersonRole, IEquatable<Usuario>
    {
        public Usuario() : base(Enums.Roles.Usuario)
        {

        }

        /// <summary>
        /// Lets subclasses such as UsuarioWeb register under their own role.
        /// </summary>
        public Usuario(Enums.Roles rol) : base(rol)
        {

        }

        public int UsuarioID { get; set; }
        public string Alias { get; set; }
        public string Email { get; set; }
        public string Clave { get; set; }
        /// <summary>
        /// These three properties are skipped by Newtonsoft serialization, so they stay out of JSON
        /// output.
        /// </summary>
        [JsonIgnore]
        public string ActivationToken { get; set; }
        [JsonIgnore]
        public string HashedPassword { get; set; }
        [JsonIgnore]
        public string RefreshToken { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as Usuario);
        }

        public bool Equals(Usuario other)
        {
            // A null other is rejected first; then the base comparison must pass and Alias must
            // match.
            return other != null &&
                   base.Equals(other) &&
                   Alias == other.Alias;
        }

        public override int GetHashCode()
        {
            var hashCode = 1209255309;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Alias);
            return hashCode;
        }
    }
}
