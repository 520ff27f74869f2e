/*
 * Lists the outcomes of an operation: approved, rejected, pending or error.
 */
namespace Zenmevo.NoPos.Models.Operation {
    public enum Status {
        APPROVED,
        REJECTED,
        PENDING,
        ERROR
    }
}
