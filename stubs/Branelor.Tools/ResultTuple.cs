// Stand-in for the ResultTuple type of the Branelor.Tools library, which no registry serves:
// the outcome of an operation, OK or failed with a message.
namespace Branelor.Tools
{
    public class ResultTuple
    {
        private readonly bool ok;

        public string Message { get; }

        private ResultTuple(bool ok, string message)
        {
            this.ok = ok;
            Message = message;
        }

        public static ResultTuple CreateOkTuple()
        {
            return new ResultTuple(true, string.Empty);
        }

        public static ResultTuple CreateFailTuple(string message)
        {
            return new ResultTuple(false, message);
        }

        public bool IsOK()
        {
            return ok;
        }
    }
}
