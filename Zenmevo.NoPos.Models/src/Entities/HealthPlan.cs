/*
 * Represents a health plan as an entity linked to its coverage.
 */
namespace Zenmevo.NoPos.Models.Entities {
    public class HealthPlan : Entity {
        public HealthCoverage Coverage { get; set; }
    }
}
