/*
 * Links an entity ID and a numeric role ID to a description.
 */
namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class EntidadRelacionAuditoriaTerreno
    {
        public string EntityID { get; set; }
        public int RoleID { get; set; }
        public string Descripcion { get; set; }
    }
}
