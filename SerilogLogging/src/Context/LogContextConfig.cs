/*
 * Holds the settings a LogContextScope reads when it opens: its names and ids, properties for its
 * start event, and values computed when it ends.
 */
namespace SerilogLogging.Context;

public class LogContextConfig
{
	public string Operation { get; set; }
	public string Origin { get; set; }
	public string CorrelationId { get; set; }
	public string OperationId { get; set; }
	public Dictionary<string, object> AdditionalProps { get; set; } = [];
	public Dictionary<string, Func<object>> FinalProps { get; set; } = [];
}
