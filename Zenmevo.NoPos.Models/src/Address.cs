/*
 * Plain postal address made of five strings, filled from a Webfeel Domicilio by
 * WebfeelBindings.ToAddress.
 */
namespace Zenmevo.NoPos.Models
{
    public class Address
    {
        public string StreetAddress { get; set; }
        public string PostalCode { get; set; }
        public string Locality { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
    }
}
