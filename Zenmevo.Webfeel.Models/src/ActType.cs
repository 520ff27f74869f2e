/*
 * Plain data holder for an act type's catalogue row: numeric id, description, schema and JSON
 * path, renderer code, and single-character flags held as nullable chars.
 */
namespace Zenmevo.Webfeel.Models
{
    // ActType.cs
    public class ActType
    {
        public int ActTypeID { get; set; }
        public string ActTypeDesc { get; set; }
        public string ActTypeSchema { get; set; }
        public char? EstadoRegistroID { get; set; }
        public string ActTypePathJson { get; set; }
        public int? RendererType { get; set; }
        public string TipoEstudio { get; set; }
        public string Material { get; set; }
        public string Nombre { get; set; }
        public string Categoria { get; set; }
        public char? Historico { get; set; }
        public char? ActoUnico { get; set; }
    }

}
