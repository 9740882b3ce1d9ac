// Stand-in for the reader framework of the platform host: the layout data and the reader's protocol runner base.
namespace Brimerel.MIP.Reader.Domain {
    using System;
    using System.Collections.Generic;

    using Brimerel.MIP.Platform.Domain;

    public abstract class LayoutData {
        public enum PlateMoveResult { Success, LastPlate, NoMorePlates }

        public PlateLayout PlateLayout { get; private set; }
        public int CurrentPlateId { get; private set; }

        public virtual void InitializeLayoutData(PlateLayout plateLayout)
        {
            this.PlateLayout = plateLayout;
        }

        public PlateMoveResult MoveNextPlateIdToCurrentPlateId()
        {
            var last = this.PlateLayout.Plates.Count - 1;
            if (this.CurrentPlateId >= last) {
                return PlateMoveResult.NoMorePlates;
            }

            this.CurrentPlateId++;
            return this.CurrentPlateId == last ? PlateMoveResult.LastPlate : PlateMoveResult.Success;
        }
    }

    public class PlateLayoutData : LayoutData {
    }

    public class CuvetteLayoutData : LayoutData {
        // Plate id to the cuvette's name and sample.
        public Dictionary<int, Tuple<string, string>> CuvetteInfo { get; } = new Dictionary<int, Tuple<string, string>>();

        public override void InitializeLayoutData(PlateLayout plateLayout)
        {
            base.InitializeLayoutData(plateLayout);
            for (var id = 0; id < plateLayout.Plates.Count; id++) {
                this.CuvetteInfo[id] = Tuple.Create(plateLayout.Plates[id].Name, plateLayout.Plates[id].Sample);
            }
        }
    }
}

namespace Brimerel.MIP.Reader.ExecutionEngine {
    using System;
    using System.Collections.Generic;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.ExecutionEngine;
    using Brimerel.MIP.Reader.Domain;

    public abstract class ReaderProtocolRunner
        : ProtocolRunnerBase {
        protected bool LeavePlateInAfterExecution { get; set; }
        protected LayoutData LayoutData { get; set; }
        protected PlateLayout PlateLayout => this.LayoutData.PlateLayout;
        protected List<IExecutableStep> PlateInSteps { get; } = new List<IExecutableStep>();
        protected List<IExecutableStep> PlateOutSteps { get; } = new List<IExecutableStep>();

        protected override void ClearCollections()
        {
            base.ClearCollections();
            this.PlateInSteps.Clear();
            this.PlateOutSteps.Clear();
        }

        protected override void BeginPlatePass()
        {
            foreach (var step in this.PlateInSteps) {
                this.ExecutableSteps.AddLast(step);
            }
        }

        protected override bool GetPlateChangeExecutableSteps()
        {
            if (this.LayoutData.MoveNextPlateIdToCurrentPlateId() == LayoutData.PlateMoveResult.NoMorePlates) {
                return false;
            }

            foreach (var step in this.PlateOutSteps) {
                this.ExecutableSteps.AddLast(step);
            }
            var message = $"Insert plate {this.LayoutData.CurrentPlateId + 1}";
            this.ExecutableSteps.AddLast(this.CreateExecutableUserInteractionStep(message, false, false, true, default(TimeSpan)));
            return true;
        }
    }
}
