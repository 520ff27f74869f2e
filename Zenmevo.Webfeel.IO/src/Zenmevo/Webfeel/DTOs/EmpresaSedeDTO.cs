namespace Zenmevo.Webfeel.DTOs
{
    /// <summary>
    /// One row per company and linked site, as EmpresaSedeIO.GetEmpresasConSede reads them.
    /// </summary>
    public class EmpresaSedeDTO
    {
        public int EntRoleID { get; set; }
        public string EntityID { get; set; }
        public string SedeEntityID { get; set; }
        public string EmpresaXmlData { get; set; }
        public string SedeXmlData { get; set; }
        public int SedeEntRoleID { get; set; }
    }
}
