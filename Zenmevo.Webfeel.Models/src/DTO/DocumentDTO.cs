/*
 * Links an act ID to a patient role and a document type.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class DocumentDTO
    {
        public string ActId { get; set; }

        public int PatientEntRoleID { get; set; }

        public string DocumentType { get; set; }
      
    }
}
