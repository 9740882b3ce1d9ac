// Stand-in for the platform's execution engine: the runner base class that walks a protocol, and its
// run (Execute), which sends each executable step to an instrument and hands the reply back.
namespace Brimerel.MIP.Platform.ExecutionEngine {
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Brimerel.MIP.Platform.Domain;

    public interface IResponse {
        CommandType CommandType { get; }
        bool IsCompleted { get; }
        string Data { get; }
    }

    public record Response(CommandType CommandType, bool IsCompleted, string Data) : IResponse;

    public interface IExecutableStep {
        CommandType CommandType { get; }
        string Parameters { get; }
        bool RequireAction { get; set; }

        bool HandleReply(IResponse response, CancellationToken token);
    }

    public abstract class ProtocolRunnerBase {
        private IEnumerator<bool> _walk;
        private IExecutableStep _currentStep;

        public class ExecPackage {
            public ProtocolStep LoopStep { get; set; }
            public uint Timer { get; set; }
        }

        protected LinkedList<IExecutableStep> ExecutableSteps { get; } = new LinkedList<IExecutableStep>();
        protected Queue<IExecutableStep> ProtocolFinalizationCmds { get; } = new Queue<IExecutableStep>();
        protected CancellationTokenSource AbortedTokenSource { get; set; } = new CancellationTokenSource();
        protected uint CommandStepTimer { get; set; }

        public abstract bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false);

        public virtual bool HandleReply(IResponse response)
        {
            var step = this.GetCurrentStep();
            return step != null && step.HandleReply(response, this.AbortedTokenSource.Token);
        }

        /// <summary>
        /// The host's run: each step goes to the instrument, and its reply to HandleReply, until the
        /// protocol's walk is over; then the protocol finalization steps run in order.
        /// </summary>
        public void Execute(Func<IExecutableStep, IResponse> instrument)
        {
            while (this.ExecutableSteps.Count > 0 || _walk.MoveNext()) {
                if (this.ExecutableSteps.Count > 0) {
                    var step = this.ExecutableSteps.First.Value;
                    this.ExecutableSteps.RemoveFirst();
                    this.Run(step, instrument);
                }
            }

            while (this.ProtocolFinalizationCmds.Count > 0) {
                this.Run(this.ProtocolFinalizationCmds.Dequeue(), instrument);
            }
        }

        protected IExecutableStep GetCurrentStep()
        {
            return _currentStep;
        }

        protected virtual void ClearCollections()
        {
            this.ExecutableSteps.Clear();
            this.ProtocolFinalizationCmds.Clear();
        }

        protected bool InitProtocol(Protocol protocol)
        {
            _walk = this.Walk(protocol).GetEnumerator();
            return protocol.ProtocolSteps.Count > 0;
        }

        // Called at the start of each plate pass.
        protected virtual void BeginPlatePass()
        {
        }

        protected abstract bool CreateExecutableStep(IProtocolStep domainStep, uint currentIteration = 0);

        protected abstract bool CreateExecutableLoopStep(IProtocolStep measurementStep, IProtocolStep kineticLoopStep = null, IEnumerable<IProtocolStep> dispenseSteps = null, IProtocolStep wellLoopStep = null);

        protected abstract IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog = true);

        protected abstract IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, uint timer, TimeSpan time);

        protected abstract IExecutableStep CreateBackGroundShakeStep(IProtocolStep loopStep, bool onOff);

        protected abstract bool GetPlateChangeExecutableSteps();

        protected virtual void WaitLoopInterval(ExecPackage package)
        {
            this.WaitInterval(package);
        }

        protected virtual void WaitWellLoopInterval(ExecPackage package)
        {
            this.WaitInterval(package);
        }

        private void WaitInterval(ExecPackage package)
        {
            var loop = package.LoopStep;
            if (loop.BackgroundShake) {
                this.ExecutableSteps.AddLast(this.CreateBackGroundShakeStep(loop, true));
            }

            this.ExecutableSteps.AddLast(this.CreateWaitStep(loop, false, true, package.Timer, loop.Interval));
            if (loop.BackgroundShake) {
                this.ExecutableSteps.AddLast(this.CreateBackGroundShakeStep(loop, false));
            }
        }

        private void Run(IExecutableStep step, Func<IExecutableStep, IResponse> instrument)
        {
            _currentStep = step;
            IResponse reply;
            do {
                reply = instrument(step);
                this.HandleReply(reply);
            } while (!reply.IsCompleted);

            _currentStep = null;
        }

        // Lazy, so that the steps which replies append run before the next protocol step.
        private IEnumerable<bool> Walk(Protocol protocol)
        {
            do {
                this.BeginPlatePass();
                foreach (var step in protocol.ProtocolSteps) {
                    if (step.Type == StepType.SingleMeasurement) {
                        yield return this.CreateExecutableStep(step);
                        continue;
                    }

                    var loop = (ProtocolStep)step;
                    var package = new ExecPackage { LoopStep = loop, Timer = 1 };
                    var wellLoop = loop.Type == StepType.WellLoop;
                    this.ExecutableSteps.AddLast(this.CreateWaitStep(loop, true, false, package.Timer, loop.Interval));
                    for (var pass = 0; pass < loop.Count; pass++) {
                        if (pass > 0 && wellLoop) {
                            this.WaitWellLoopInterval(package);
                        } else if (pass > 0) {
                            this.WaitLoopInterval(package);
                        }

                        yield return wellLoop
                            ? this.CreateExecutableLoopStep(loop.Measurement, wellLoopStep: loop)
                            : this.CreateExecutableLoopStep(loop.Measurement, kineticLoopStep: loop);
                    }
                }
            } while (this.GetPlateChangeExecutableSteps());
        }
    }
}
