/*
 * Lists the kinds of contact channel, phone, email, web address or landline.
 */
namespace Zenmevo.NoPos.Models {
    public enum ContactType {
        MOBILE,
        EMAIL,
        URL,
        LANDLINE
    }
}
