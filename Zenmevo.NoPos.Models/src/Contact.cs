/*
 * One typed contact value; ToPatient builds these from an email and two phone fields.
 */
namespace Zenmevo.NoPos.Models
{
    public class Contact
    {
        public ContactType Type { get; set; }
        public string Value { get; set; }
    }
}
