/*
 * Builds the GO reader's commands as GOExecutableStep objects, each a command type with a
 * space-separated parameter string. Measure steps read the layout data given to SetLayout, and
 * blanking steps read the protocol given to SetProtocolForCuvetteBlanking, so both must be set
 * before those steps are built.
 */
namespace Brimerel.MIP.Reader.MultiskanGO.ExecutionEngine {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.ExecutionEngine;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.MultiskanGO.Domain;

    using static Brimerel.MIP.Reader.MultiskanGO.ExecutionEngine.Resources.ExecutionEngine;

    public class GOExecutableStepCreator
        : IGOExecutableStepCreator {
        private LayoutData _layoutData;
        private Protocol _protocol;

        public void SetLayout(LayoutData layoutData)
        {
            _layoutData = layoutData;
        }

        public void SetProtocolForCuvetteBlanking(Protocol protocol)
        {
            _protocol = protocol;
        }

        public IExecutableStep CreateInitStep(uint timer)
        {
            return new GOExecutableStep(CommandType.Init);
        }

        public IExecutableStep CreateProtocolFinalizationStep(uint timer)
        {
            return new GOExecutableStep(CommandType.ProtocolFinalization);
        }

        public IExecutableStep CreatePlateInStep(uint timer)
        {
            return new GOExecutableStep(CommandType.PlateIn);
        }

        public IExecutableStep CreatePlateOutStep(uint timer)
        {
            return new GOExecutableStep(CommandType.PlateOut);
        }

        public IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint timer, uint currentIteration)
        {
            // Only single measurements become a step here; loop passes are built by
            // CreateExecutableLoopStep.
            return domainStep.Type == StepType.SingleMeasurement ? this.CreateMeasureStep(domainStep) : null;
        }

        public IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, uint timer, IProtocolStep kineticLoopStep, IProtocolStep wellLoopStep, IEnumerable<IProtocolStep> dispenseSteps)
        {
            // A pass of either loop kind is a plain measure at the wavelength of the repeated
            // measurement.
            return this.CreateMeasureStep(measurementStep);
        }

        public IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog)
        {
            return new GOExecutableStep(CommandType.UserInteraction, message);
        }

        public IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, uint timer, TimeSpan time)
        {
            // Example: start true, timer 1 and 30 s give "start 1 30", which logs as "Timer start
            // 1 30"; with start false the word is "wait".
            return new GOExecutableStep(CommandType.Timer, $"{(start ? "start" : "wait")} {timer} {time.TotalSeconds}");
        }

        public IExecutableStep CreateBackgroundShakeStep(IProtocolStep loopStep, bool onOff, uint timer)
        {
            return new GOExecutableStep(CommandType.Shake, onOff ? "on" : "off");
        }

        public IEnumerable<IExecutableStep> CreateQueryBlankingStep(IProtocolStep step, uint timer)
        {
            yield return new GOExecutableStep(CommandType.QueryBlankStatus, Wavelength(step).ToString());
        }

        /// <summary>
        /// Lazy iterator: nothing runs, not even the protocol lookup, until the result is
        /// enumerated.
        /// </summary>
        public IEnumerable<IExecutableStep> CreateBlankingStep(IProtocolStep step, uint timer, bool send)
        {
            if (send) {
                yield return new GOExecutableStep(CommandType.UserInteraction, InsertCuvetteMessage);
            }

            // Each wavelength is blanked once: by the first step of the protocol that measures it.
            // Well loops are not blanked.
            var wavelength = Wavelength(step);
            // First throws if no non-well-loop step measures this wavelength. Example: with
            // Measure 450 followed by a loop at 450, the loop's first match is the Measure step,
            // so the loop yields no Blank.
            var first = _protocol.ProtocolSteps.First(s => s.Type != StepType.WellLoop && Wavelength(s) == wavelength);
            // Reference comparison: only that exact step object blanks, not an equal copy.
            if (first == step) {
                yield return new GOExecutableStep(CommandType.Blank, wavelength.ToString());
            }
        }

        // A loop measures at the wavelength of the measurement step it repeats.
        private static int Wavelength(IProtocolStep step) {
            // Every step must be a ProtocolStep or the cast throws, and a loop needs its
            // Measurement set.
            var protocolStep = (ProtocolStep)step;
            return step.Type == StepType.SingleMeasurement ? protocolStep.Wavelength : protocolStep.Measurement.Wavelength;
        }

        private IExecutableStep CreateMeasureStep(IProtocolStep measurementStep) {
            // The plate id is read when the step is built, so a step built for plate 0 carries "0
            // 450" whenever it is sent.
            return new GOExecutableStep(CommandType.Measure, $"{_layoutData.CurrentPlateId} {Wavelength(measurementStep)}");
        }
    }
}
