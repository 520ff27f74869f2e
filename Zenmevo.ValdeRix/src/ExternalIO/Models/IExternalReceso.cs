namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    /// <summary>
    /// A break as an external system holds it; each adapter gives its own type.
    /// </summary>
    public interface IExternalReceso
    {
    }
}
