/*
 * Address record of nine string fields that converts to and from a flat tagged string by plain
 * text search, not an XML parser. An empty field and a null field both come back as null after a
 * round trip. Equality and hashing cover all nine fields.
 */
using System;

namespace Zenmevo.Webfeel.Models.Models
{
    public class CEPASCX
    {
        public string CEP { get; set; }

        public string TIPO { get; set; }

        public string LOGRADOURO { get; set; }

        public string NUMERO { get; set; }

        public string APARTAMENTO { get; set; }

        public string BLOCO { get; set; }

        public string BAIRRO { get; set; }

        public string CIDADE { get; set; }

        public string ESTADO { get; set; }

        #region Load From String
        /// <summary>
        /// Looks up each field on its own and overwrites every property, setting it to null when
        /// its tag is missing or empty.
        /// </summary>
        public void LlenarDesdeString(string xml)
        {
            CEP = Extraer(xml,"CEP");
            TIPO = Extraer(xml,"TIPO");
            LOGRADOURO = Extraer(xml,"LOGRADOURO");
            NUMERO = Extraer(xml,"NUMERO");
            APARTAMENTO = Extraer(xml,"APARTAMENTO");
            BLOCO = Extraer(xml,"BLOCO");
            BAIRRO = Extraer(xml,"BAIRRO");
            CIDADE = Extraer(xml,"CIDADE");
            ESTADO = Extraer(xml,"ESTADO");
        }

        /// <summary>
        /// Returns null only when all nine fields are null. Otherwise every tag is written, with
        /// null fields as empty elements. Values are inserted without escaping, which matches
        /// Extraer, since it does no unescaping either.
        /// </summary>
        public string GenerarString()
        {
            if (CEP == null
                && TIPO == null
                && LOGRADOURO == null
                && NUMERO == null
                && APARTAMENTO == null
                && BLOCO == null
                && BAIRRO == null
                && CIDADE == null
                && ESTADO == null)
                return null;

            return "<CEPASCX>" +
                    "<CEP>" + CEP + "</CEP>" +
                    "<TIPO>" + TIPO + "</TIPO>" +
                    "<LOGRADOURO>" + LOGRADOURO + "</LOGRADOURO>" +
                    "<NUMERO>" + NUMERO + "</NUMERO>" +
                    "<APARTAMENTO>" + APARTAMENTO + "</APARTAMENTO>" +
                    "<BLOCO>" + BLOCO + "</BLOCO>" +
                    "<BAIRRO>" + BAIRRO + "</BAIRRO>" +
                    "<CIDADE>" + CIDADE + "</CIDADE>" +
                    "<ESTADO>" + ESTADO + "</ESTADO>" +
                    "</CEPASCX>";
        }

        /// <summary>
        /// Takes the text between the first opening tag and the first closing tag. For
        /// "&lt;CEPASCX&gt;&lt;CEP&gt;123&lt;/CEP&gt;" the opening tag sits at 9, so content starts
        /// at 14, and the closing tag at 17 gives "123". "&lt;CEP&gt;" does not match inside
        /// "&lt;CEPASCX&gt;". The closing tag must come after the opening tag, and tags with
        /// attributes or spaces are not found.
        /// </summary>
        private string Extraer(string xml, string etiqueta)
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            var nodoInicial = "<" + etiqueta + ">";
            var nodoFinal = "</" + etiqueta + ">";
            var inicial = xml.IndexOf(nodoInicial);
            var final = xml.IndexOf(nodoFinal);

            if (inicial == -1 ||
                final == -1)
                return null;

            inicial = inicial + nodoInicial.Length;
            string valor = xml.Substring(inicial, final - inicial);

            if (!string.IsNullOrEmpty(valor))
                return valor;
            return null;
        }
        #endregion

        /// <summary>
        /// Requires the exact same runtime type, so a subclass instance never equals a base
        /// instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
                return false;

            var cepx = (CEPASCX)obj;
            return this.CEP == cepx.CEP
                && this.TIPO == cepx.TIPO
                && this.LOGRADOURO == cepx.LOGRADOURO
                && this.NUMERO == cepx.NUMERO
                && this.APARTAMENTO == cepx.APARTAMENTO
                && this.BLOCO == cepx.BLOCO
                && this.BAIRRO == cepx.BAIRRO
                && this.CIDADE == cepx.CIDADE
                && this.ESTADO == cepx.ESTADO;
        }

        /// <summary>
        /// Hashes the same nine fields as Equals, with null contributing 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 17 * 23;
            hashCode = hashCode + (this.CEP != null ? this.CEP.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.TIPO != null ? this.TIPO.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.LOGRADOURO != null ? this.LOGRADOURO.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.NUMERO != null ? this.NUMERO.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.APARTAMENTO != null ? this.APARTAMENTO.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.BLOCO != null ? this.BLOCO.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.BAIRRO != null ? this.BAIRRO.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.CIDADE != null ? this.CIDADE.GetHashCode() : 0);
            hashCode = (hashCode * 23) + (this.ESTADO != null ? this.ESTADO.GetHashCode() : 0);
            return hashCode;
        }
    }
}
