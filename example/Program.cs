// The start: does the host's part. Builds a session, has the protocol runner turn it into commands, and
// runs them on the Instrument stand-in, then prints what the instrument was sent.
namespace Brimerel.MIP.Reader.MultiskanGO.Example {
    using System;
    using System.Linq;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.ExecutionEngine;
    using Brimerel.MIP.Reader.MultiskanGO.ExecutionEngine;

    public static class Program {
        public static void Main(string[] args)
        {
            // Any argument equal to "cuvette" runs the same layout as a cuvette reader, which
            // queries and blanks wavelengths and prompts for each cuvette; otherwise the layout is
            // a microplate.
            var template = args.Contains("cuvette") ? PlateTemplateType.CuvetteReader : PlateTemplateType.Microplate;
            var layout = new PlateLayout { DefaultPlateTemplate = new PlateTemplate { Type = template } };
            // Plates get ids 0 and 1, names C1 and C2 and samples S1 and S2, and measure steps
            // carry the id, so the log shows Measure 0 450 before Measure 1 450.
            for (var number = 0; number < 2; number++) {
                layout.Plates.Add(new Plate { PlateNumber = number, Name = $"C{number + 1}", Sample = $"S{number + 1}" });
            }

            var protocol = new Protocol();
            // The protocol reads once at 450 nm, then runs a kinetic loop of two reads at 600 nm
            // with a 30 s wait and background shaking, then a well loop of two reads at 450 nm, 10
            // s apart.
            protocol.ProtocolSteps.Add(new ProtocolStep { Type = StepType.SingleMeasurement, Wavelength = 450 });
            protocol.ProtocolSteps.Add(new ProtocolStep {
                Type = StepType.MeasurementLoop, Count = 2, Interval = TimeSpan.FromSeconds(30), BackgroundShake = true,
                Measurement = new ProtocolStep { Type = StepType.SingleMeasurement, Wavelength = 600 },
            });
            protocol.ProtocolSteps.Add(new ProtocolStep {
                Type = StepType.WellLoop, Count = 2, Interval = TimeSpan.FromSeconds(10),
                Measurement = new ProtocolStep { Type = StepType.SingleMeasurement, Wavelength = 450 },
            });

            var runner = new ProtocolRunner(new GOExecutableStepCreator());
            // Passing false for leaving the plate in means a microplate run ends by ejecting the
            // plate after ProtocolFinalization.
            Console.WriteLine($"InitializeExecution: {runner.InitializeExecution(new Session { PlateLayout = layout, Protocol = protocol }, false)}");

            var instrument = new Instrument();
            // Send logs each step and replies completed at once, so every step is sent exactly
            // once and the log keeps the order of the run.
            runner.Execute(instrument.Send);
            instrument.Log.ForEach(Console.WriteLine);
        }
    }
}
