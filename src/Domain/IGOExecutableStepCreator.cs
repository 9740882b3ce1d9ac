/*
 * Declares the factory that the GO protocol runner asks for every executable step: setup and
 * finalization, plate moves, measurements, waits, shaking, prompts and cuvette blanking. Its
 * implementation reads the layout and the protocol passed to the two setters while it builds
 * measure and blanking steps, so both setters must be called first.
 */
namespace Brimerel.MIP.Reader.MultiskanGO.Domain {
    using System;
    using System.Collections.Generic;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.ExecutionEngine;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>
    /// Turns the layout and the protocol steps into the GO reader's executable steps.
    /// </summary>
    public interface IGOExecutableStepCreator {
        void SetLayout(LayoutData layoutData);

        void SetProtocolForCuvetteBlanking(Protocol protocol);

        IExecutableStep CreateInitStep(uint timer);

        IExecutableStep CreateProtocolFinalizationStep(uint timer);

        IExecutableStep CreatePlateInStep(uint timer);

        IExecutableStep CreatePlateOutStep(uint timer);

        /// <summary>
        /// Gives null for any step type that is not a single measurement.
        /// </summary>
        IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint timer, uint currentIteration);

        IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, uint timer, IProtocolStep kineticLoopStep, IProtocolStep wellLoopStep, IEnumerable<IProtocolStep> dispenseSteps);

        IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog);

        IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, uint timer, TimeSpan time);

        IExecutableStep CreateBackgroundShakeStep(IProtocolStep loopStep, bool onOff, uint timer);

        IEnumerable<IExecutableStep> CreateQueryBlankingStep(IProtocolStep step, uint timer);

        /// <summary>
        /// Lazy and possibly empty: a Blank is yielded only for the protocol's first non-well-loop
        /// step at that wavelength, after a prompt when send is true.
        /// </summary>
        IEnumerable<IExecutableStep> CreateBlankingStep(IProtocolStep step, uint timer, bool send);
    }
}
