/*
 * Patient model built on PersonRole, with many nullable contact, identity, billing, consent and
 * responsible-party properties and three levels of comparison. IgualPersona is a loose match on
 * names, sex and birth date only. IgualesDatosPersonales compares the three lists as sets and then
 * nearly every property declared here, returning false at the first difference; Equals runs it
 * only after base.Equals agrees. GetHashCode mixes the base hash with the list counts, the two
 * addresses, three phones and Email, all values Equals also requires to match. The public
 * constructor must run so the lists are non-null, because the comparison reads them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenmevo.Webfeel.Models
{
    public class Paciente : PersonRole, IEquatable<Paciente>
    {
        /// <summary>
        /// Parameterless constructor reachable only inside the class or through reflection; it
        /// produces the same state as the public constructor with its default Roles.Paciente.
        /// </summary>
        private Paciente() : this(Roles.Paciente) { }

        /// <summary>
        /// Creates the three lists empty so IgualesDatosPersonales can read Count and call Except
        /// on them. PreexistingConditions is left null, and setting any of the three lists to null
        /// makes that comparison throw NullReferenceException.
        /// </summary>
        public Paciente(Roles rol = Roles.Paciente) : base(rol)
        {
            Coberturas = new List<CoberturaPaciente>();
            Documentos = new List<GenericIdentifier>();
            ExternalIDs = new List<EntityRelationExternalID>();
        }

        public string ActID { get; set; }
        public DateTime? FechaActoDatos { get; set; }
        /// <summary>
        /// Newtonsoft.Json skips this in both directions, so it is lost on a JSON round trip; no
        /// comparison or hash in this class reads it.
        /// </summary>
        [JsonIgnore]
        public XDocument XMLData { get; set; }

        public string NroHC { get; set; }

        /// <summary>
        /// OSERID, OSDescrip, PlanERID and PlanDescrip, like ActID and FechaActoDatos, are never
        /// compared by IgualesDatosPersonales, so a difference here alone never makes it return
        /// false.
        /// </summary>
        public int? OSERID { get; set; }
        public string OSDescrip { get; set; }
        public int? PlanERID { get; set; }
        public string PlanDescrip { get; set; }


        /// <summary>
        /// Compared as a set plus its first element, so reordering matters only when it changes
        /// which coverage comes first.
        /// </summary>
        public List<CoberturaPaciente> Coberturas { get; set; }

        /// <summary>
        /// Documentos and ExternalIDs are compared as sets with equal counts, so element order
        /// never matters.
        /// </summary>
        public List<GenericIdentifier> Documentos { get; set; }

        public List<EntityRelationExternalID> ExternalIDs { get; set; }

        public Domicilio DomicilioParticular { get; set; }

        public Domicilio DomicilioLaboral { get; set; }

        public string TelefonoParticular { get; set; }

        public string TelefonoLaboral { get; set; }

        public string TelefonoCelular { get; set; }

        public string Email { get; set; }
        public CondicionesIVA? CondicionIVA { get; set; }

        public string CUIT { get; set; }
        public string DocNroTramite { get; set; }

        public string HorarioContactoTelefono { get; set; }
        public string MailBR { get; set; }
        public bool? MailBRNo { get; set; }
        public string OperadoraMatriculaDigito { get; set; }
        public string Operadora { get; set; }
        public string Plano { get; set; }
        public DateTime? SMSDataAutorizacion { get; set; }
        public string SMSHorarioDesde { get; set; }
        public string SMSHorarioHasta { get; set; }
        public bool? SMSCancela { get; set; }
        public string NombreSocial { get; set; }
        public string CPF { get; set; }
        public bool? CPFNo { get; set; }
        public string RG { get; set; }
        public string Nacionalidad { get; set; }
        public string Pasaporte { get; set; }

        public CEPASCX DomicilioResidencialDOMCEP { get; set; }
        public string ContactoNombre { get; set; }
        public string ComoConocio { get; set; }
        public bool? AcessoInternet { get; set; }
        public string ConjugeNombre { get; set; }
        public string ConjugeCPF { get; set; }
        public string EmpresaNombre { get; set; }
        public CEPASCX DomicilioLaboralDOMCEP { get; set; }
        public string TieneRiesgo { get; set; }
        public string Detalle { get; set; }

        public bool? ReligiosoEspiritual { get; set; }

        public string CondicionesImportantesDet { get; set; }

        public bool? BarreraIdioma { get; set; }

        public bool? BarreraAuditiva { get; set; }

        public bool? IncapMental { get; set; }

        public bool? IncapFisica { get; set; }

        public bool? IncapEmocional { get; set; }
        public bool? BiometriaIsento { get; set; }

        public string TelefonoParticularDDD_BR { get; set; }

        public string TelefonoParticularNum_BR { get; set; }

        public string TelefonoCelularDDD_BR { get; set; }

        public string TelefonoCelularNum_BR { get; set; }

        public string TelefonoLaboralDDD_BR { get; set; }

        public string TelefonoLaboralNum_BR { get; set; }

        public string DerechosDeberes { get; set; }
        public DateTime? DerechosDeberesFecha { get; set; }
        public string DerechosDeberesUsuario { get; set; }
        public string NombreResponsable { get; set; }
        public string ParentescoResponsable { get; set; }
        public string CPFResponsable { get; set; }
        public bool? CPFResponsableNo { get; set; }
        public string RGResponsable { get; set; }

        public string NacionalidadResponsable { get; set; }

        public string PasaporteResponsable { get; set; }
        public CEPASCX DomicilioResponsableDOMCEP { get; set; }
        public string ResponsavelMail { get; set; }
        public bool? MailResponsableNo { get; set; }
        public string EstCiv { get; set; }
        public string Profesion { get; set; }
        public string Escolaridad { get; set; }

        /// <summary>
        /// Starts null and takes no part in any comparison or hash in this class.
        /// </summary>
        public List<PreexistingCondition> PreexistingConditions { get; set; }

        /// <summary>
        /// Indica si ambos pacientes son el mismo
        /// </summary>
        /// <returns>true si ambos pacientes son iguales por apellido, nombre, sexo y fecha de nacimiento</returns>
        public bool IgualPersona(Paciente other)
        {
            // Returns false for null instead of throwing as IgualesDatosPersonales does. Names and
            // SurNames match when both are null, are the same reference, or are equal ignoring
            // case under the invariant culture, so "abc" matches "ABC". Sexo and DOB must be
            // exactly equal, and no other property is consulted.
            if (other == null)
                return false;
            // chequeo de nombre y apellido como están en base de datos Webfeel
            if (Names == other.Names || string.Equals(Names, other.Names, StringComparison.InvariantCultureIgnoreCase))
                if (SurNames == other.SurNames || string.Equals(SurNames, other.SurNames, StringComparison.InvariantCultureIgnoreCase))
                    if (Sexo == other.Sexo)
                        if (DOB == other.DOB)
                            return true;
            return false;
        }

        /// <summary>
        /// Chequea:
        /// Coberturas
        /// Documentos
        /// ExternalIDs
        /// Teléfonos y mails
        /// </summary>
        public bool IgualesDatosPersonales(Paciente other)
        {
            // Throws on null, unlike IgualPersona. Equals calls this only after base.Equals has
            // returned true for the same argument.
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            // chequeo de datos como están en base de datos Webfeel

            var diffCobertura = Coberturas.Count != other.Coberturas.Count || Coberturas.Except(other.Coberturas).Any() || other.Coberturas.Except(Coberturas).Any() || (Coberturas.FirstOrDefault() != null && !Coberturas.FirstOrDefault().Equals(other.Coberturas.FirstOrDefault()));
            // Same count test and two-way Except without a first-element check, so [X, Y] equals
            // [Y, X], and [X, X, Y] equals [X, Y, Y].
            var diffDocumentos = Documentos.Count != other.Documentos.Count || Documentos.Except(other.Documentos).Any() || other.Documentos.Except(Documentos).Any();
            var diffExternalIds = ExternalIDs.Count != other.ExternalIDs.Count || ExternalIDs.Except(other.ExternalIDs).Any() || other.ExternalIDs.Except(ExternalIDs).Any();

            if (diffCobertura || diffDocumentos || diffExternalIds)
                return false;

            // String != is ordinal and case-sensitive, unlike the name check in IgualPersona, and
            // null differs from an empty string.
            if (TelefonoCelular != other.TelefonoCelular || TelefonoLaboral != other.TelefonoLaboral
                || TelefonoParticular != other.TelefonoParticular || NroHC != other.NroHC || Email != other.Email)
                return false;

            // Pattern used for each address, CondicionIVA, CUIT and CEPASCX field: both null
            // counts as equal, exactly one null is a difference, and two values are compared with
            // their own Equals.
            if (DomicilioParticular != null && other.DomicilioParticular != null)
            {
                if (!DomicilioParticular.Equals(other.DomicilioParticular))
                    return false;
            }
            else if (DomicilioParticular != null || other.DomicilioParticular != null)
                return false;

            if (DomicilioLaboral != null && other.DomicilioLaboral != null)
            {
                if (!DomicilioLaboral.Equals(other.DomicilioLaboral))
                    return false;
            }
            else if (DomicilioLaboral != null || other.DomicilioLaboral != null)
                return false;

            if (CondicionIVA.HasValue && other.CondicionIVA.HasValue)
            {
                if (CondicionIVA != other.CondicionIVA)
                    return false;
            }
            else if (CondicionIVA.HasValue || other.CondicionIVA.HasValue)
                return false;

            // EsGravado of the first coverage is compared explicitly, on top of whatever
            // CoberturaPaciente.Equals covers. The counts already match here, so normally either
            // both lists are empty and the check is skipped, or both have a first element.
            if (Coberturas.FirstOrDefault() != null && other.Coberturas.FirstOrDefault() != null)
            {
                if (!Coberturas.FirstOrDefault().EsGravado.Equals(other.Coberturas.FirstOrDefault().EsGravado))
                    return false;
            }

            // Ordinal comparison through string.Equals, so a null CUIT and an empty CUIT count as
            // different.
            if (CUIT != null && other.CUIT != null)
            {
                if (!CUIT.Equals(other.CUIT))
                    return false;
            }
            else if (CUIT != null || other.CUIT != null)
                return false;

            // From here each property is compared with != alone. Strings are compared ordinally,
            // and nullable bools and dates use lifted operators, so null against false is a
            // difference, as is null against any date.
            if (TelefonoParticularDDD_BR != other.TelefonoParticularDDD_BR)
                return false;

            if (TelefonoParticularNum_BR != other.TelefonoParticularNum_BR)
                return false;

            if (TelefonoCelularDDD_BR != other.TelefonoCelularDDD_BR)
                return false;

            if (TelefonoCelularNum_BR != other.TelefonoCelularNum_BR)
                return false;

            if (TelefonoLaboralDDD_BR != other.TelefonoLaboralDDD_BR)
                return false;

            if (TelefonoLaboralNum_BR != other.TelefonoLaboralNum_BR)
                return false;

            if (DocNroTramite != other.DocNroTramite)
                return false;

            if (HorarioContactoTelefono != other.HorarioContactoTelefono)
                return false;

            if (MailBR != other.MailBR)
                return false;

            if (MailBRNo != other.MailBRNo)
                return false;

            if (OperadoraMatriculaDigito != other.OperadoraMatriculaDigito)
                return false;

            if (Operadora != other.Operadora)
                return false;

            if (Plano != other.Plano)
                return false;

            // DateTime equality compares ticks only, so two values with the same ticks but a
            // different DateTimeKind are equal.
            if (SMSDataAutorizacion != other.SMSDataAutorizacion)
                return false;

            if (SMSHorarioDesde != other.SMSHorarioDesde)
                return false;

            if (SMSHorarioHasta != other.SMSHorarioHasta)
                return false;

            if (SMSCancela != other.SMSCancela)
                return false;

            if (NombreSocial != other.NombreSocial)
                return false;

            if (CPF != other.CPF)
                return false;

            if (CPFNo != other.CPFNo)
                return false;

            if (RG != other.RG)
                return false;

            if (Nacionalidad != other.Nacionalidad)
                return false;

            if (Pasaporte != other.Pasaporte)
                return false;

            // CEPASCX values, here and in the two later blocks, are compared through
            // CEPASCX.Equals under the same null rule as the addresses.
            if (DomicilioResidencialDOMCEP != null && other.DomicilioResidencialDOMCEP != null)
            {
                if (!DomicilioResidencialDOMCEP.Equals(other.DomicilioResidencialDOMCEP))
                    return false;
            }
            else if (DomicilioResidencialDOMCEP != null || other.DomicilioResidencialDOMCEP != null)
                return false;

            if (ContactoNombre != other.ContactoNombre)
                return false;

            if (ComoConocio != other.ComoConocio)
                return false;

            if (AcessoInternet != other.AcessoInternet)
                return false;

            if (ConjugeNombre != other.ConjugeNombre)
                return false;

            if (ConjugeCPF != other.ConjugeCPF)
                return false;

            if (EmpresaNombre != other.EmpresaNombre)
                return false;

            if (DomicilioLaboralDOMCEP != null && other.DomicilioLaboralDOMCEP != null)
            {
                if (!DomicilioLaboralDOMCEP.Equals(other.DomicilioLaboralDOMCEP))
                    return false;
            }
            else if (DomicilioLaboralDOMCEP != null || other.DomicilioLaboralDOMCEP != null)
                return false;

            if (TieneRiesgo != other.TieneRiesgo)
                return false;

            if (Detalle != other.Detalle)
                return false;

            if (ReligiosoEspiritual != other.ReligiosoEspiritual)
                return false;

            if (CondicionesImportantesDet != other.CondicionesImportantesDet)
                return false;

            if (BarreraIdioma != other.BarreraIdioma)
                return false;

            if (BarreraAuditiva != other.BarreraAuditiva)
                return false;

            if (IncapMental != other.IncapMental)
                return false;

            if (IncapFisica != other.IncapFisica)
                return false;

            if (IncapEmocional != other.IncapEmocional)
                return false;

            if (BiometriaIsento != other.BiometriaIsento)
                return false;

            if (DerechosDeberes != other.DerechosDeberes)
                return false;

            if (DerechosDeberesFecha != other.DerechosDeberesFecha)
                return false;

            if (DerechosDeberesUsuario != other.DerechosDeberesUsuario)
                return false;

            if (NombreResponsable != other.NombreResponsable)
                return false;

            if (ParentescoResponsable != other.ParentescoResponsable)
                return false;

            if (CPFResponsable != other.CPFResponsable)
                return false;

            if (CPFResponsableNo != other.CPFResponsableNo)
                return false;

            if (RGResponsable != other.RGResponsable)
                return false;

            if (NacionalidadResponsable != other.NacionalidadResponsable)
                return false;

            if (PasaporteResponsable != other.PasaporteResponsable)
                return false;

            if (DomicilioResponsableDOMCEP != null && other.DomicilioResponsableDOMCEP != null)
            {
                if (!DomicilioResponsableDOMCEP.Equals(other.DomicilioResponsableDOMCEP))
                    return false;
            }
            else if (DomicilioResponsableDOMCEP != null || other.DomicilioResponsableDOMCEP != null)
                return false;

            if (ResponsavelMail != other.ResponsavelMail)
                return false;

            if (MailResponsableNo != other.MailResponsableNo)
                return false;

            if (EstCiv != other.EstCiv)
                return false;

            if (Profesion != other.Profesion)
                return false;

            if (Escolaridad != other.Escolaridad)
                return false;

            // Reached only when every check matched. ActID, FechaActoDatos, XMLData, the OS and
            // Plan fields and PreexistingConditions were never examined.
            return true;
        }

        /// <summary>
        /// Chequea igualdad con otro paciente.
        /// </summary>
        public bool Equals(Paciente other)
        {
            // Base equality comes first, then all personal data. IgualPersona plays no part, so
            // two records it calls the same person can still be unequal here.
            if (base.Equals(other))
                return IgualesDatosPersonales(other);
            return false;
        }
        /// <summary>
        /// A PacienteTemporario passes the cast and is compared on Paciente fields only, so its
        /// EdadEstimadaProvisional is ignored.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as Paciente);

        public override int GetHashCode()
        {
            // The hash uses the base hash plus only a subset of the fields. Lists contribute
            // only their element count, and address hashes come from the default comparer.
            var hashCode = -217482321;
            // The multiply-and-add wraps on overflow in the default unchecked context; under
            // checked arithmetic it would throw OverflowException.
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            // A null list contributes 0, the same as an empty one.
            hashCode = hashCode * -1521134295 + (Coberturas?.Count ?? 0);
            hashCode = hashCode * -1521134295 + (Documentos?.Count ?? 0);
            hashCode = hashCode * -1521134295 + (ExternalIDs?.Count ?? 0);
            // Address hashes come from Domicilio's own GetHashCode, and a null address hashes as
            // 0. Every input is a settable property, so changing one after the object is stored in
            // a hashed collection changes its hash.
            hashCode = hashCode * -1521134295 + EqualityComparer<Domicilio>.Default.GetHashCode(DomicilioParticular);
            hashCode = hashCode * -1521134295 + EqualityComparer<Domicilio>.Default.GetHashCode(DomicilioLaboral);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(TelefonoParticular);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(TelefonoLaboral);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(TelefonoCelular);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Email);
            return hashCode;
        }
    }
}
