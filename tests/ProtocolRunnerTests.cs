namespace Brimerel.MIP.Reader.MultiskanGO.Tests {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.ExecutionEngine;
    using Brimerel.MIP.Reader.MultiskanGO.ExecutionEngine;
    using Xunit;

    public class ProtocolRunnerTests {
        /// <summary>
        /// The log line of the blank-cuvette prompt that CreateBlankingStep puts before the first
        /// Blank.
        /// </summary>
        private const string InsertBlank = "UserInteraction Insert the blank cuvette and press OK.";

        [Fact]
        public void MicroplateRunChangesPlatesAndEjectsAfterFinalization()
        {
            // Plate id 1 is prompted as "Insert plate 2", each plate pass starts with PlateIn, and
            // the final PlateOut comes after ProtocolFinalization.
            Assert.Equal(new[] { "Init", "PlateIn", "Measure 0 450", "PlateOut", "UserInteraction Insert plate 2", "PlateIn", "Measure 1 450", "ProtocolFinalization", "PlateOut" },
                Run(new Instrument(), PlateTemplateType.Microplate, 2, false, Measure(450)));
        }

        [Fact]
        public void LeavePlateInSkipsTheFinalPlateOut()
        {
            Assert.Equal(new[] { "Init", "PlateIn", "Measure 0 450", "ProtocolFinalization" },
                Run(new Instrument(), PlateTemplateType.Microplate, 1, true, Measure(450)));
        }

        [Fact]
        public void CuvetteRunWithoutBlankBlanksEachWavelengthThenPromptsForTheNextCuvette()
        {
            // One "missing" reply to the first query leads to a single prompt and blanks for both
            // wavelengths; the run sends no PlateIn or PlateOut and prompts for the next cuvette
            // by name and sample.
            Assert.Equal(new[] { "Init", "QueryBlankStatus 450", InsertBlank, "Blank 450", "Blank 600", "Measure 0 450", "Timer start 1 30", "Measure 0 600",
                "UserInteraction Insert cuvette C2 (S2), 2 of 2, and press OK.", "Measure 1 450", "Timer start 1 30", "Measure 1 600", "ProtocolFinalization" },
                Run(new Instrument(), PlateTemplateType.CuvetteReader, 2, false, Measure(450), Loop(StepType.MeasurementLoop, 600, 1, false)));
        }

        [Fact]
        public void CuvetteRunWithValidBlanksQueriesEachStepAndDoesNotBlank()
        {
            var instrument = new Instrument();
            var steps = new[] { Measure(450), Loop(StepType.MeasurementLoop, 600, 1, false), Loop(StepType.WellLoop, 700, 1, false) };
            // The first run blanks on the shared instrument, whose log keeps growing, so the
            // second run's lines are the ones after firstRun.
            var firstRun = Run(instrument, PlateTemplateType.CuvetteReader, 1, false, steps).Count;
            var secondRun = Run(instrument, PlateTemplateType.CuvetteReader, 1, false, steps).Skip(firstRun).ToList();
            // Both wavelengths are queried before the first measure, and since neither reply says
            // missing, nothing is blanked.
            Assert.Equal(new[] { "Init", "QueryBlankStatus 450", "QueryBlankStatus 600", "Measure 0 450" }, secondRun.Take(4));
            Assert.DoesNotContain(secondRun, line => line.StartsWith("Blank") || line == InsertBlank);
        }

        [Fact]
        public void KineticLoopReinsertsShakesAndWaitsBeforeEachLaterPass()
        {
            // The first pass only starts the timer; the later pass is preceded by PlateIn and a
            // wait wrapped in Shake on and Shake off.
            Assert.Equal(new[] { "Init", "PlateIn", "Timer start 1 30", "Measure 0 600", "PlateIn", "Shake on", "Timer wait 1 30", "Shake off", "Measure 0 600", "ProtocolFinalization", "PlateOut" },
                Run(new Instrument(), PlateTemplateType.Microplate, 1, false, Loop(StepType.MeasurementLoop, 600, 2, true)));
        }

        [Fact]
        public void WellLoopReinsertsAndWaitsBeforeEachLaterPass()
        {
            // The same as the kinetic loop but without shaking: the later pass gets PlateIn and a
            // 30 s Timer wait.
            Assert.Equal(new[] { "Init", "PlateIn", "Timer start 1 30", "Measure 0 450", "PlateIn", "Timer wait 1 30", "Measure 0 450", "ProtocolFinalization", "PlateOut" },
                Run(new Instrument(), PlateTemplateType.Microplate, 1, false, Loop(StepType.WellLoop, 450, 2, false)));
        }

        [Fact]
        public void SharedWavelengthIsBlankedOnce()
        {
            var log = Run(new Instrument(), PlateTemplateType.CuvetteReader, 1, false, Measure(450), Loop(StepType.MeasurementLoop, 450, 1, false));
            // The loop at 450 finds the earlier Measure step as its first match, so Blank 450 is
            // sent only once.
            Assert.Equal(new[] { InsertBlank, "Blank 450" }, log.Where(line => line.StartsWith("Blank") || line == InsertBlank));
        }

        [Fact]
        public void BlankStatusReplyWithNoRunningStepIsNotHandled()
        {
            var runner = new ProtocolRunner(new GOExecutableStepCreator());
            runner.InitializeExecution(Session(PlateTemplateType.CuvetteReader, 1, Measure(450)), false);
            // Before Execute no step is running, so the reply has no step to take it and is
            // refused.
            Assert.False(runner.HandleReply(new Response(CommandType.QueryBlankStatus, true, "missing")));
        }

        private static List<string> Run(Instrument instrument, PlateTemplateType template, int plates, bool leavePlateIn, params IProtocolStep[] steps)
        {
            var runner = new ProtocolRunner(new GOExecutableStepCreator());
            Assert.True(runner.InitializeExecution(Session(template, plates, steps), leavePlateIn));
            runner.Execute(instrument.Send);
            return instrument.Log;
        }

        private static Session Session(PlateTemplateType template, int plates, params IProtocolStep[] steps)
        {
            var layout = new PlateLayout { DefaultPlateTemplate = new PlateTemplate { Type = template } };
            for (var number = 0; number < plates; number++) {
                layout.Plates.Add(new Plate { PlateNumber = number, Name = $"C{number + 1}", Sample = $"S{number + 1}" });
            }

            return new Session { PlateLayout = layout, Protocol = new Protocol { ProtocolSteps = steps.ToList() } };
        }

        private static ProtocolStep Measure(int wavelength)
        {
            return new ProtocolStep { Type = StepType.SingleMeasurement, Wavelength = wavelength };
        }

        private static ProtocolStep Loop(StepType type, int wavelength, uint count, bool shake)
        {
            return new ProtocolStep { Type = type, Count = count, Interval = TimeSpan.FromSeconds(30), BackgroundShake = shake, Measurement = Measure(wavelength) };
        }
    }
}
