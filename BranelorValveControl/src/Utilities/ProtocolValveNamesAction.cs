/*
 * Undoable renaming of the device's valves. The constructor records the current labels and
 * proposes numbered default names, which the caller may replace through ValveNamesAfter before
 * executing.
 */
using System.Collections.Generic;
using Branelor.ValveControl.Device;

namespace Branelor.ValveControl.Utilities
{
    class ProtocolValveNamesAction : BaseAction
    {
        #region constructors

        public ProtocolValveNamesAction(IValveControlDevice device)
        {
            this.device = device;
            ValveNamesBefore = new List<string>();

            foreach (var valve in device.Valves)
                ValveNamesBefore.Add(valve.Label);

            ValveNamesAfter = new List<string>();

            // Builds one default name per recorded label, numbered from 1; for three valves this
            // gives "Valve 1", "Valve 2", "Valve 3".
            for (int i = 0; i < ValveNamesBefore.Count; i++)
                ValveNamesAfter.Add("Valve " + (i + 1));
        }

        #endregion

        #region public properties

        public List<string> ValveNamesBefore { get; }
        public List<string> ValveNamesAfter { get; set; }

        #endregion

        #region protected overrides

        protected override void ExecuteInternal()
        {
            // Names are applied only when the list length still equals the valve count; otherwise
            // no label changes. Undo follows the same rule.
            if (device.Valves.Count == ValveNamesAfter.Count)
                for (int i = 0; i < ValveNamesAfter.Count; i++)
                    device.Valves[i].Label = ValveNamesAfter[i];
        }

        protected override void UnExecuteInternal()
        {
            if (device.Valves.Count == ValveNamesBefore.Count)
                for (int i = 0; i < ValveNamesBefore.Count; i++)
                    device.Valves[i].Label = ValveNamesBefore[i];
        }

        #endregion

        #region private fields

        private readonly IValveControlDevice device;

        #endregion
    }
}
