// Stand-in for the platform's domain model (sessions, protocols, plate layouts) that the host hands to the plug-in.
namespace Brimerel.MIP.Platform.Domain {
    using System;
    using System.Collections.Generic;

    public enum StepType { SingleMeasurement, MeasurementLoop, WellLoop }

    public enum CommandType { Init, ProtocolFinalization, PlateIn, PlateOut, Measure, UserInteraction, Timer, Shake, QueryBlankStatus, Blank }

    public enum PlateTemplateType { Microplate, CuvetteReader }

    public interface IProtocolStep {
        StepType Type { get; }
    }

    public class ProtocolStep : IProtocolStep {
        public StepType Type { get; set; }
        public int Wavelength { get; set; }
        // The measurement step that a loop repeats.
        public ProtocolStep Measurement { get; set; }
        public uint Count { get; set; }
        public TimeSpan Interval { get; set; }
        public bool BackgroundShake { get; set; }
    }

    public class Protocol {
        public List<IProtocolStep> ProtocolSteps { get; set; } = new List<IProtocolStep>();
    }

    public class PlateTemplate {
        public PlateTemplateType Type { get; set; }
    }

    public class Plate {
        public int PlateNumber { get; set; }
        public string Name { get; set; }
        public string Sample { get; set; }
    }

    public class PlateLayout {
        public PlateTemplate DefaultPlateTemplate { get; set; }
        public List<Plate> Plates { get; set; } = new List<Plate>();

        public Plate GetPlate(int id)
        {
            return this.Plates[id];
        }
    }

    public class Session {
        public PlateLayout PlateLayout { get; set; }
        public Protocol Protocol { get; set; }
    }
}
