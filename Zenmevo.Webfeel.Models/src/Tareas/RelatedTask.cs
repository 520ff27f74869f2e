/*
 * Links a task to another task under a relation type.
 */
namespace Zenmevo.Webfeel.Models.Tareas
{
    public class RelatedTask
    {
        public WebfeelTask Tarea { get; set; }
        public string RelationType { get; set; }
    }
}
