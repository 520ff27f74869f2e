/*
 * Base for entities, giving each a numeric ID, a string UID and a description.
 */
namespace Zenmevo.NoPos.Models.Entities {
    public abstract class Entity {
        public int ID { get; set; }
        public string UID { get; set; }
        public string Description { get; set; }
    }
}
