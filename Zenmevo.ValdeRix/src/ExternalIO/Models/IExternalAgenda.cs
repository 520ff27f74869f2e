namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    /// <summary>
    /// An agenda or schedule as an external system holds it; each adapter gives its own type.
    /// </summary>
    public interface IExternalAgenda
    {
    }
}
