/*
 * Holds one instrument command as a command type and a parameter string, and accepts only replies
 * of its own type. A blank-status reply of "missing" raises RequireAction, and nothing resets it
 * to false.
 */
namespace Brimerel.MIP.Reader.MultiskanGO.ExecutionEngine {
    using System.Threading;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.ExecutionEngine;

    public class GOExecutableStep
        : IExecutableStep {
        public GOExecutableStep(CommandType commandType, string parameters = "") {
            this.CommandType = commandType;
            this.Parameters = parameters;
        }

        public CommandType CommandType { get; }

        public string Parameters { get; }

        public bool RequireAction { get; set; }

        public bool HandleReply(IResponse response, CancellationToken token)
        {
            // A reply for another command type is refused and leaves the step unchanged.
            if (response.CommandType != this.CommandType) {
                return false;
            }

            // A blank-status reply that reports no blank asks the runner to blank first.
            if (response.CommandType == CommandType.QueryBlankStatus && response.Data == "missing") {
                this.RequireAction = true;
            }

            return true;
        }
    }
}
