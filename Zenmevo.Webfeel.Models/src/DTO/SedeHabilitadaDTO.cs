/*
 * Pairs a site role ID with its HabilitarBono flag.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class SedeHabilitadaDTO
    {
        public int EntRoleId { get; set; }

        public bool HabilitarBono { get; set; }
    }
}
