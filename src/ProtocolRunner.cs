/*
 * Builds the executable command steps for a protocol run on this reader and steers them as replies
 * arrive. Step construction is handed to the injected step creator, and the results are appended
 * to the base runner's ExecutableSteps. InitializeExecution must run first: it sets up layout data
 * and queues the init and finalization steps, then adds either plate in/out steps or, for a
 * cuvette layout, a queue of blank-status queries. On a cuvette run, each completed
 * QueryBlankStatus reply releases the next queued query. A reply that sets RequireAction throws
 * away the remaining queries and appends blanking steps in their place.
 */
namespace Brimerel.MIP.Reader.MultiskanGO.ExecutionEngine {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.ExecutionEngine;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.ExecutionEngine;
    using Brimerel.MIP.Reader.MultiskanGO.Domain;

    using static Brimerel.MIP.Reader.MultiskanGO.ExecutionEngine.Resources.ExecutionEngine;

    public class ProtocolRunner
        : ReaderProtocolRunner {
        private IGOExecutableStepCreator _stepCreator;
        /// <summary>
        /// Pending cuvette blank-status queries, released one at a time; created only in
        /// CreateCuvetteQuerySteps, so it stays null for plate layouts.
        /// </summary>
        private Queue<IExecutableStep> _queryBlankingSteps;
        /// <summary>
        /// Kept so blanking steps can be built later, when a query reply asks for them.
        /// </summary>
        private Protocol _protocol;

        public ProtocolRunner(IGOExecutableStepCreator stepCreator) {
            _stepCreator = stepCreator;
        }

        public override bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false)
        {
            this.LeavePlateInAfterExecution = leavePlateInAfterExecution;
            this.ClearCollections();

            this.LayoutData = this.CreateLayoutData(session.PlateLayout);
            // The creator receives the layout before any step is created, so this call must stay
            // ahead of CreateInitStep.
            _stepCreator.SetLayout(this.LayoutData);

            var initStep = _stepCreator.CreateInitStep(this.CommandStepTimer);
            this.ExecutableSteps.AddLast(initStep);

            var finStep = _stepCreator.CreateProtocolFinalizationStep(this.CommandStepTimer);
            this.ProtocolFinalizationCmds.Enqueue(finStep);

            // Cuvette layouts get no plate in/out steps here; their blank-status queries are
            // queued instead.
            if (this.LayoutData is CuvetteLayoutData) {
                this.CreateCuvetteQuerySteps(session);
            } else {
                var inStep = _stepCreator.CreatePlateInStep(this.CommandStepTimer);
                this.PlateInSteps.Add(inStep);

                var outStep = _stepCreator.CreatePlateOutStep(this.CommandStepTimer);
                this.PlateOutSteps.Add(outStep);
            }

            if (!this.LeavePlateInAfterExecution) {
                // The plate-out steps are queued after the finalization step, so they run after
                // it.
                this.PlateOutSteps.ForEach(this.ProtocolFinalizationCmds.Enqueue);
            }

            return this.InitProtocol(session.Protocol);
        }

        public override bool HandleReply(IResponse response)
        {
            // Only blank-status replies on a cuvette layout take the special path; every other
            // reply goes to the base handler.
            if (this.LayoutData is CuvetteLayoutData && response.CommandType == CommandType.QueryBlankStatus) {
                return this.HandleQueryCuvetteBlankReply(response);
            }

            return base.HandleReply(response);
        }

        private LayoutData CreateLayoutData(PlateLayout layout) {
            LayoutData layoutData = null;

            // The layout type is chosen solely from the default plate template.
            if (layout.DefaultPlateTemplate.Type == PlateTemplateType.CuvetteReader) {
                layoutData = new CuvetteLayoutData();
            } else {
                layoutData = new PlateLayoutData();
            }

            layoutData.InitializeLayoutData(layout);

            return layoutData;
        }

        protected override void WaitLoopInterval(ProtocolRunnerBase.ExecPackage package)
        {
            // A fresh plate-in step is appended before the base interval logic adds its own steps.
            this.ExecutableSteps.AddLast(_stepCreator.CreatePlateInStep(this.CommandStepTimer));
            base.WaitLoopInterval(package);
        }

        protected override void WaitWellLoopInterval(ProtocolRunnerBase.ExecPackage package)
        {
            this.ExecutableSteps.AddLast(_stepCreator.CreatePlateInStep(this.CommandStepTimer));
            base.WaitWellLoopInterval(package);
        }

        protected override bool CreateExecutableStep(IProtocolStep domainStep, uint currentIteration = 0)
        {
            // A null from the creator means this domain step has no executable form; nothing is
            // added and false is returned.
            var exStep = _stepCreator.CreateExecutableStep(domainStep, this.CommandStepTimer, currentIteration);
            if (exStep != null) {
                this.ExecutableSteps.AddLast(exStep);
                return true;
            }

            return false;
        }

        protected override bool CreateExecutableLoopStep(IProtocolStep measurementStep, IProtocolStep kineticLoopStep = null, IEnumerable<IProtocolStep> dispenseSteps = null, IProtocolStep wellLoopStep = null)
        {
            // The creator takes the well loop before the dispense steps, which is a different
            // order from this method's parameters.
            var loopStep = _stepCreator.CreateExecutableLoopStep(measurementStep, this.CommandStepTimer, kineticLoopStep, wellLoopStep, dispenseSteps);
            if (loopStep != null) {
                this.ExecutableSteps.AddLast(loopStep);
                return true;
            }

            return false;
        }

        protected override IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog = true)
        {
            return _stepCreator.CreateExecutableUserInteractionStep(message, timeExpired, timeExpiredOrUserAction, userAction, wait, addEntryToRunLog);
        }

        protected override IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, uint timer, TimeSpan time)
        {
            return _stepCreator.CreateWaitStep(loopStep, start, wait, timer, time);
        }

        protected override IExecutableStep CreateBackGroundShakeStep(IProtocolStep loopStep, bool onOff)
        {
            return _stepCreator.CreateBackgroundShakeStep(loopStep, onOff, this.CommandStepTimer);
        }

        protected override bool GetPlateChangeExecutableSteps()
        {
            var plateChange = false;

            // Cuvette runs replace the base plate change with a prompt asking the user to change
            // the cuvette.
            if (this.LayoutData is CuvetteLayoutData) {
                // Put PlateChange UserInteractionStep in collection of steps to be executed
                var ret = this.LayoutData.MoveNextPlateIdToCurrentPlateId();
                // LastPlate still prompts for the final cuvette; any other result adds no step and
                // returns false.
                if (ret == LayoutData.PlateMoveResult.Success || ret == LayoutData.PlateMoveResult.LastPlate) {
                    var cuvetteDisplayText = ((CuvetteLayoutData)this.LayoutData).CuvetteInfo[this.LayoutData.CurrentPlateId];

                    // Plate numbers are zero-based, so with PlateNumber 0 among 3 plates the
                    // message shows 1 and 3.
                    var message = string.Format(ChangeCuvetteMessage, cuvetteDisplayText.Item1, cuvetteDisplayText.Item2, this.PlateLayout.GetPlate(this.LayoutData.CurrentPlateId).PlateNumber + 1, this.PlateLayout.Plates.Count());
                    // Only the user-action flag is set and the wait is zero, so the step waits on
                    // the user rather than a timer.
                    var step = this.CreateExecutableUserInteractionStep(message, false, false, true, default(TimeSpan));

                    this.ExecutableSteps.AddLast(step);
                    plateChange = true;
                }

            } else {
                return base.GetPlateChangeExecutableSteps();
            }

            return plateChange;
        }

        private bool HandleQueryCuvetteBlankReply(IResponse response)
        {
            var step = this.GetCurrentStep();

            if (step != null) {
                // A new token source is created for each reply, replacing the one held before.
                this.AbortedTokenSource = new System.Threading.CancellationTokenSource();

                var ret = step.HandleReply(response, this.AbortedTokenSource.Token);

                if (step.RequireAction) {
                    // The flag is reset so the same step does not trigger blanking twice.
                    step.RequireAction = false;

                    // The rest of the queries are dropped, and the blanking steps go straight into
                    // ExecutableSteps.
                    _queryBlankingSteps.Clear();
                    this.CreateCuvetteBlankingSteps();
                }

                // With 3 queries built, 2 remain after initialization; each completed reply moves
                // one more into ExecutableSteps. After a RequireAction reply the queue is empty,
                // so nothing is added here.
                if (response.IsCompleted && _queryBlankingSteps.Any()) {
                    // Put more executable steps in collection of steps to be executed
                    this.ExecutableSteps.AddLast(_queryBlankingSteps.Dequeue());   
                }

                return ret;
            }

            // Without a current step the reply is not handled and false is returned.
            return false;
        }

        private void CreateCuvetteQuerySteps(Session session)
        {
            _queryBlankingSteps = new Queue<IExecutableStep>();
            _protocol = session.Protocol;

            _stepCreator.SetProtocolForCuvetteBlanking(session.Protocol);

            // Single-measurement queries are queued before loop queries, whatever their order in
            // the protocol.
            var measSteps = session.Protocol.ProtocolSteps.Where(
                s => s.Type == StepType.SingleMeasurement);
            var loopSteps = session.Protocol.ProtocolSteps.Where(
                s => s.Type == StepType.MeasurementLoop);

            if (measSteps.Any()) {
                foreach (var step in measSteps) {
                    foreach (var executableStep in _stepCreator.CreateQueryBlankingStep(step, this.CommandStepTimer)) {
                        _queryBlankingSteps.Enqueue(executableStep);
                    }
                }
            }

            if (loopSteps.Any()) {
                foreach (var step in loopSteps) {
                    foreach (var executableStep in _stepCreator.CreateQueryBlankingStep(step, this.CommandStepTimer)) {
                        _queryBlankingSteps.Enqueue(executableStep);
                    }
                }
            }

            if (_queryBlankingSteps.Any()) {

                // Put executable steps in collection of steps to be executed
                this.ExecutableSteps.AddLast(_queryBlankingSteps.Dequeue());   
            }
        }

        private void CreateCuvetteBlankingSteps()
        {
            var measSteps = _protocol.ProtocolSteps.Where(
                s => s.Type == StepType.SingleMeasurement);
            // Only the first domain step overall gets send true. With two single measurements and
            // one loop, the flags are true, false and false; with no single measurement, the first
            // loop gets true.
            var send = true;
            if (measSteps.Any()) {
                foreach (var measStep in measSteps) {
                    foreach (var executableStep in _stepCreator.CreateBlankingStep(measStep, this.CommandStepTimer, send)) {
                        // Blanking steps bypass the query queue and are appended all at once.
                        this.ExecutableSteps.AddLast(executableStep);
                    }
                    send = false;
                }
            }

            var loopSteps = _protocol.ProtocolSteps.Where(
                s => s.Type == StepType.MeasurementLoop);
            if (loopSteps.Any()) {
                foreach (var loopStep in loopSteps) {
                    foreach (var executableStep in _stepCreator.CreateBlankingStep(loopStep, this.CommandStepTimer, send)) {
                        this.ExecutableSteps.AddLast(executableStep);
                    }
                    send = false;
                }
            }
        }
    }
}
