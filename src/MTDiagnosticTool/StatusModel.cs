/*
 * Plain data holder for an error text, a retry count, a state and a function name.
 */
namespace MTDiagnosticTool
{
    public class StatusModel
    {
        public StatusModel() { }

        public string Error { get; set; }
        public int Retry { get; set; }
        public string State { get; set; }
        public string Function { get; set; }
    }
}
