// Stand-in for the GO reader and its operator: logs each step it is sent and answers it at once.
namespace Brimerel.MIP.Platform.ExecutionEngine {
    using System.Collections.Generic;

    using Brimerel.MIP.Platform.Domain;

    public class Instrument {
        private readonly HashSet<string> _blankedWavelengths = new HashSet<string>();

        public List<string> Log { get; } = new List<string>();

        public IResponse Send(IExecutableStep step)
        {
            this.Log.Add($"{step.CommandType} {step.Parameters}".TrimEnd());
            if (step.CommandType == CommandType.Blank) {
                _blankedWavelengths.Add(step.Parameters);
            }

            var missing = step.CommandType == CommandType.QueryBlankStatus && !_blankedWavelengths.Contains(step.Parameters);
            return new Response(step.CommandType, true, missing ? "missing" : "");
        }
    }
}
