/*
 * Represents a health coverage using only the ID, UID and description from Entity.
 */
namespace Zenmevo.NoPos.Models.Entities {
    public class HealthCoverage : Entity {
    }
}
