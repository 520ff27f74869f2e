namespace Zenmevo.Webfeel.DTOs
{
    /// <summary>
    /// Receptionist of a company, with the person's names.
    /// </summary>
    public class RecepcionistaDTO
    {
        public int EntRoleID { get; set; }
        public string EntityID { get; set; }
        public string Names { get; set; }
        public string SurNames { get; set; }
    }
}
