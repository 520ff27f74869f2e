/*
 * Holds a flat set of string settings for a candidate role, on top of the keyed extra-field
 * definitions it inherits from RoleXmlDefinition. It has no logic: every property is a public
 * get/set string with no default, so any value not supplied stays null and readers must allow for
 * that.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class CandidatoXmlDefinition : RoleXmlDefinition
    {
        /// <summary>
        /// No constructor or check ties these values together, so each one may be set or left null
        /// on its own.
        /// </summary>
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string DocumentoTipo { get; set; }
        public string DocumentoNumero { get; set; }
        public string FechaNacimiento { get; set; }
        public string Genero { get; set; }

        /// <summary>
        /// Plural entries such as Telefonos sit beside singular ones such as TelefonoNumero as
        /// separate, unrelated strings.
        /// </summary>
        public string Telefonos { get; set; }
        public string TelefonoNumero { get; set; }
        public string TelefonoTipo { get; set; }
        public string Email { get; set; }

        public string Matriculas { get; set; }
        public string MatriculasTipo { get; set; }
        public string MatriculasNumero { get; set; }
        public string FechaTitulo { get; set; }
        public string EspecialidadesAcreditadas { get; set; }
        public string EspecialidadesAcreditadasNombre { get; set; }
        public string EspecialidadesAcreditadasFechaAcre { get; set; }
        public string EspecialidadesAcreditadasEntidad { get; set; }
        public string ColegioAgrupacion { get; set; }
        public string ColegioAgrupacionID { get; set; }
        public string ColegioAgrupacionNombre { get; set; }

        public string Prepaga { get; set; }
        public string PrepagaValue { get; set; }
        public string PrepagaDescription { get; set; }
        public string AtencionesActuales { get; set; }
        public string AtencionActualLocalidad { get; set; }
        public string AtencionActualProvincia { get; set; }
        public string AtencionActualBarrio { get; set; }
        /// <summary>
        /// ActID and EntityID are strings here, not numbers, so any parsing falls to the code that
        /// reads them.
        /// </summary>
        public string ActID { get; set; }
        public string EntityID { get; set; }
        public string SSS { get; set; }
        public string Consultorios { get; set; }
        public string ConsultorioParticular { get; set; }
        public string ConsultorioDomicilioNumero { get; set; }
        public string ConsultorioDomicilioPiso { get; set; }
        public string ConsultorioDomicilioDepartamento { get; set; }
        public string ConsultorioBarrio { get; set; }
        public string ConsultorioDireccion { get; set; }
        public string ConsultorioCodPos { get; set; }
        public string ConsultorioLocalidad { get; set; }
        public string ConsultorioProvincia { get; set; }
        public string ConsultorioPais { get; set; }
        public string FechaResidencia { get; set; }
        public string ReferenteNombre { get; set; }
        public string ReferenteTelefono { get; set; }
    }
}
