/*
 * Holds one string setting per personal data field, and the class name marks these as XML paths.
 * Nothing here reads or checks them, so every string stays null until a caller assigns it, and
 * unset fields must be handled by whoever uses them. Fields come in several families: home and
 * work address parts, phones, contact preferences, identity documents, SMS consent, and a set of
 * Brazil-specific members marked BR or in Portuguese.
 */
namespace Zenmevo.Webfeel.Models.General
{
    public class DatosPersonalesXmlPaths
    {
        /// <summary>
        /// ActTypeID is the one member with a default, 100; every other member starts null.
        /// </summary>
        public int ActTypeID { get; set; } = 100;
        
        public string TipoDoc { get; set; }
        
        public string NroDoc { get; set; }
        
        public string Cobertura { get; set; }
        
        public string Planes { get; set; }
        
        public string Afiliado { get; set; }
        
        public string Titularidad { get; set; }
        
        public string NroHC { get; set; }
        
        /// <summary>
        /// Home address parts; the matching work address parts follow with a Laboral suffix.
        /// </summary>
        public string Domicilio { get; set; }
        
        public string CodPos { get; set; }
        
        public string Localidad { get; set; }
        
        public string Provincia { get; set; }
        
        public string Pais { get; set; }
        
        public string DomicilioLaboral { get; set; }
        
        public string CodPosLaboral { get; set; }
        
        public string LocalidadLaboral { get; set; }
        
        public string ProvinciaLaboral { get; set; }
        
        public string PaisLaboral { get; set; }
        
        /// <summary>
        /// Phones as single strings; the _BR members at the end split each phone into separate DDD
        /// and Num strings.
        /// </summary>
        public string TelefonoPart { get; set; }
        
        public string TelefonoCelular { get; set; }
        
        public string TelefonoLaboral { get; set; }
        
        /// <summary>
        /// These three XMLPath-prefixed members exist next to HorarioTipoContacto, FechaPrimeraVez
        /// and CondicionIVA, which are separate settings, so set the one the reader actually uses.
        /// </summary>
        public string XMLPathHorarioTipoContacto { get; set; }
        
        public string XMLPathCondicionIVA { get; set; }
        
        public string XMLPathFechaPrimeraVez { get; set; }
        
        public string HorarioTipoContacto { get; set; }
        
        public string Mail { get; set; }
        
        public string VideoLlamada { get; set; }
        
        public string EstCivil { get; set; }
        
        public string Nacionalidad { get; set; }
        
        public string Religion { get; set; }
        
        public string Turnos_Web { get; set; }
        
        public string FechaPrimeraVez { get; set; }
        
        public string CondicionIVA { get; set; }
        
        public string EsGravado { get; set; }
        
        public string CUIT { get; set; }
        
        public string ProfesionalMatriculaField { get; set; }
        
        public string DocNroTramite { get; set; }
        
        public string HorarioContactoTelefono { get; set; }
        
        /// <summary>
        /// MailBR pairs with MailBRNo, and CPF with CPFNo; each pair is two independent strings.
        /// </summary>
        public string MailBR { get; set; }

        public string OperadoraMatriculaDigito { get; set; }

        public string Operadora { get; set; }

        public string Plano { get; set; }

        public string SMSDataAutorizacion { get; set; }

        public string SMSHorarioDesde { get; set; }

        public string SMSHorarioHasta { get; set; }

        public string NombreSocial { get; set; }

        public string CPF { get; set; }

        public string RG { get; set; }

        public string CPFNo { get; set; }

        public string Pasaporte { get; set; }

        public string DomicilioResidencialDOMCEP { get; set; }

        public string ContactoNombre { get; set; }

        public string SMSCancela { get; set; }

        public string ComoConocio { get; set; }

        public string MailBRNo { get; set; }

        public string AcessoInternet { get; set; }

        public string Profesion { get; set; }

        public string Escolaridad { get; set; }

        public string ConjugeNombre { get; set; }

        public string ConjugeCPF { get; set; }

        public string EmpresaNombre { get; set; }

        public string EmpresaDOMCEP { get; set; }

        public string TelefonoParticularDDD_BR { get; set; }

        public string TelefonoParticularNum_BR { get; set; }

        public string TelefonoCelularDDD_BR { get; set; }

        public string TelefonoCelularNum_BR { get; set; }

        public string TelefonoLaboralDDD_BR { get; set; }

        public string TelefonoLaboralNum_BR { get; set; }
    }
}
