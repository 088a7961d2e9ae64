/*
 * Code-behind for the main control: it hands the sub-view-models of a MainViewViewModel to its
 * child views and advances the waterfall display from a 50 ms dispatcher timer. When a device
 * connects or the selected one disconnects, it rebinds the device views to the current device. Tab
 * changes set the view model's device mode, and Ctrl with 1 to 8 toggles manual valves on the
 * manual tab. The constructor wires events and starts the timer. Initialize must then run to pass
 * the connector into the view model and size the protocol grids. Finish or Dispose stop the timer
 * and release the connector.
 */
using Branelor.Tools;
using Branelor.Usb;
using Branelor.ValveControl.Device;
using Branelor.ValveControl.Utilities;
using Branelor.ValveControl.ViewModels;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Views;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;

namespace Branelor.ValveControl.Views
{
    public sealed partial class MainView : UserControl, IDisposable
    {
        /// <summary>
        /// Assigned only in the constructor when the DataContext is a MainViewViewModel; otherwise
        /// it stays null, which is why disposal uses a null-conditional call.
        /// </summary>
        private readonly ValveControlDeviceConnector connector;
        /// <summary>
        /// Runs on this control's dispatcher at Background priority, so ticks are handled on the UI
        /// thread and can touch view-model state directly.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Timestamp of the previous tick, used to measure the real elapsed time passed to the
        /// waterfall rather than assuming the nominal interval.
        /// </summary>
        private DateTime lastDateTime;
        /// <summary>
        /// Nominal timer interval shared by all instances; the actual spacing between ticks can be
        /// longer when the dispatcher is busy.
        /// </summary>
        private static readonly Time tick = new Time("50 ms");

        /// <summary>
        /// Constructor
        /// </summary>
        public MainView()
        {
            this.InitializeComponent();

            this.timer = new DispatcherTimer(TimeSpan.FromMilliseconds(tick.AsMilliseconds()), DispatcherPriority.Background, new EventHandler(this.OnTimerTick), this.Dispatcher);

            // The wiring below only happens if the DataContext is already a MainViewViewModel when
            // InitializeComponent returns; otherwise the child views keep their own contexts and
            // no device events are handled.
            if (DataContext is MainViewViewModel viewModel)
            {
                // The device config view model is taken from the child view's DataContext and then
                // subscribed to, so that child must already carry a DeviceConfigViewModel at this
                // point.
                viewModel.DeviceConfigViewModel = (DeviceConfigViewModel)this.DeviceConfigView.DataContext;
                viewModel.DeviceConfigViewModel.EvtDeviceConnected += this.OnDeviceConnected;
                viewModel.DeviceConfigViewModel.EvtSelectedDeviceDisconnected += this.OnSelectedDeviceDisconnected;

                this.connector = new ValveControlDeviceConnector();

                this.WaterfallViewManual.DataContext = viewModel.WaterfallViewModel;
                this.WaterfallViewAnalog.DataContext = viewModel.WaterfallViewModel;
                this.WaterfallViewDigital.DataContext = viewModel.WaterfallViewModel;
                this.WaterfallViewTable.DataContext = viewModel.WaterfallViewModel;
                this.WaterfallViewProtocolRunningOnDevice.DataContext = viewModel.WaterfallViewModel;

                // The analog and settings views each start bound to their own new eight-valve
                // SimulatorDevice; SetDeviceContext later replaces both with the selected device.
                this.AnalogModeView.DataContext = new SimulatorDevice(8);
                this.ProtocolView.DataContext = viewModel.ProtocolViewModel;
                this.ProtocolRunningView.DataContext = viewModel.ProtocolViewModel;
                this.InitView.DataContext = viewModel.DeviceConfigViewModel;
                this.SettingsView.DataContext = new SimulatorDevice(8);
            }

            // Seeding the timestamp just before starting the timer keeps the first tick's elapsed
            // time close to one interval.
            this.lastDateTime = DateTime.Now;
            this.timer.Start();
        }

        /// <summary>
        /// Initializes the main control
        /// </summary>
        public void Initialize()
        {
            if (DataContext is MainViewViewModel viewModel)
            {
                // The view model is initialized first because ValveCount, read next, is used to
                // size the protocol grids.
                viewModel.Initialize(this.connector);
                this.ProtocolView.DataContext = viewModel.ProtocolViewModel;
                this.ProtocolView.Initialize(viewModel.ValveCount);
                this.ProtocolRunningView.DataContext = viewModel.ProtocolViewModel;
                this.ProtocolRunningView.Initialize(viewModel.ValveCount);

                // Rebinds the mode and settings views to the current device, replacing the
                // simulator devices set in the constructor.
                this.SetDeviceContext(viewModel);
                this.InitView.DataContext = viewModel.DeviceConfigViewModel;
            }
        }

        /// <summary>
        /// Called if a device has been removed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectedDeviceDisconnected(object sender, DeviceArrivalRemovalEventArgs e)
        {
            if (this.DataContext is MainViewViewModel viewModel)
            {
                // Rebuilds the protocol grids only when the valve count changed, so an unchanged
                // count keeps the existing columns.
                if (this.ProtocolView.ValveColumns != viewModel.ValveCount)
                {
                    this.ProtocolView.Initialize(viewModel.ValveCount);
                }

                if (this.ProtocolRunningView.ValveColumns != viewModel.ValveCount)
                {
                    this.ProtocolRunningView.Initialize(viewModel.ValveCount);
                }

                // The views are pointed at the device now held by the device config view model,
                // then the view model refreshes its mode-dependent properties.
                this.SetDeviceContext(viewModel);
                viewModel.UpdatePropertiesForDeviceModeChange();
            }
        }

        /// <summary>
        /// called if a device has been connected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDeviceConnected(object sender, EventArgs e)
        {
            if (this.DataContext is MainViewViewModel viewModel)
            {
                // Same steps as the disconnect handler: resize the protocol grids if the valve
                // count differs, rebind the device views, then refresh the mode properties.
                if (this.ProtocolView.ValveColumns != viewModel.ValveCount)
                {
                    this.ProtocolView.Initialize(viewModel.ValveCount);
                }

                if (this.ProtocolRunningView.ValveColumns != viewModel.ValveCount)
                {
                    this.ProtocolRunningView.Initialize(viewModel.ValveCount);
                }

                this.SetDeviceContext(viewModel);
                viewModel.UpdatePropertiesForDeviceModeChange();
            }
        }

        /// <summary>
        /// Sets the device data context to all sub views
        /// </summary>
        /// <param name="vm"></param>
        private void SetDeviceContext(MainViewViewModel vm)
        {
            // All five views receive the same device object, so a change made through one view is
            // seen by the others.
            this.ManualModeView.DataContext = vm.DeviceConfigViewModel.Device;
            this.AnalogModeView.DataContext = vm.DeviceConfigViewModel.Device;
            this.DigitalModeView.DataContext = vm.DeviceConfigViewModel.Device;
            this.SettingsView.DataContext =  vm.DeviceConfigViewModel.Device;
            this.ProtocolRunningOnDeviceView.DataContext = vm.DeviceConfigViewModel.Device;
        }

        /// <summary>
        /// Called on every timer tick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimerTick(object sender, EventArgs e)
        {
            if (this.DataContext is MainViewViewModel viewModel)
            {
                var now = DateTime.Now;
                // Elapsed milliseconds are multiplied by 1000 and truncated to a long for the Time
                // constructor; for example, 52.3 ms gives 52300.
                var dt = new Time((long)((now - this.lastDateTime).TotalMilliseconds * 1000));
                this.lastDateTime = now;

                // DateTime.Now is local time and may stand still or move backwards, so
                // non-positive intervals are skipped instead of being fed to the waterfall.
                if (dt > Time.Zero)
                {
                    viewModel.WaterfallViewModel.Tick(dt);
                }
            }
        }

        /// <summary>
        /// Called when the simulator is closing
        /// </summary>
        /// <returns></returns>
        public ResultTuple CanFinish()
        {
            // A DataContext of any other type, or a null ProtocolViewModel, lets closing proceed.
            if (this.DataContext is MainViewViewModel viewModel)
            {
                if (viewModel.ProtocolViewModel?.IsProtocolRunning == true)
                {
                    return ResultTuple.CreateFailTuple("Protocol is running");
                }
            }

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Called when the simulator is about to be closed
        /// </summary>
        public void Finish()
        {
            // The timer is stopped first so no tick reaches the view model after it has been
            // disposed.
            this.timer.Stop();

            if (this.DataContext is MainViewViewModel viewModel)
            {
                viewModel.Dispose();
            }

            this.connector?.Dispose();
        }
        
        /// <summary>
        /// Called if the tab selection has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as list or combo boxes, so
            // only events whose source is a TabControl change the mode.
            if (e.Source is TabControl control)
            {
                if (this.DataContext is MainViewViewModel viewModel)
                {
                    // Clearing depends on the mode before the switch: the waterfall is emptied
                    // when device mode is off or currently Manual, and kept otherwise.
                    if (!viewModel.DeviceModeActive || viewModel.DeviceMode == WvcValveModeEnumNet.Manual)
                    {
                        viewModel.WaterfallViewModel?.Clear();
                    }

                    // Tab indices 0 to 3 map to Manual, Digital, Analog and Protocol; any other
                    // index leaves the mode unchanged, even if the waterfall was cleared.
                    switch (control.SelectedIndex)
                    {
                        case 0:
                            viewModel.DeviceMode = WvcValveModeEnumNet.Manual;
                            break;
                        case 1:
                            viewModel.DeviceMode = WvcValveModeEnumNet.Digital;
                            break;
                        case 2:
                            viewModel.DeviceMode = WvcValveModeEnumNet.Analog;
                            break;
                        case 3:
                            viewModel.DeviceMode = WvcValveModeEnumNet.Protocol;
                            break;
						default:
							break;
                    }
                }
            }
        }

        private void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!(DataContext is MainViewViewModel viewModel))
            {
                return;
            }
            // Ctrl + [ 1..8 ]
            if ((e.Key >= Key.D1 && e.Key <= Key.D8) ||
                (e.Key >= Key.NumPad1 && e.Key <= Key.NumPad8))
            {
                // Ctrl is sampled at key-up time, so releasing Ctrl before the digit key toggles
                // nothing.
                bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                if (ctrlDown)
                {
                    // Toggling applies only on the manual tab, and only to valves whose own mode
                    // is Manual.
                    if (this.ManualTab.IsSelected)
                    {
                        Valve valve = this.GetValveForKey(e.Key, viewModel.DeviceConfigViewModel.Device);
                        if (valve != null)
                        {
                            if (valve.ValveMode == WvcValveModeEnumNet.Manual)
                            {
                                // Closed becomes Open; any other state becomes Closed.
                                valve.State = valve.State == enValveState.Closed ? enValveState.Open : enValveState.Closed;
                            }
                        }
                    }
                }
            }
        }

        private Valve GetValveForKey(Key key, IValveControlDevice device)
        {
            int index = this.GetIndexForKey(key);
            // Returns null when the device has too few valves; for example, Ctrl+6 on a four-valve
            // device gives index 5, which is not below Count 4.
            return device.Valves.Count > index ? device.Valves[index] : null;
        }

        /// <summary>
        /// Maps top-row and numpad digits 1 to 8 to indices 0 to 7; for example, NumPad3 and D3
        /// both give 2.
        /// </summary>
        private int GetIndexForKey(Key key)
        {
            switch (key)
            {
                case Key.NumPad1:
                case Key.D1:
                    return 0;

                case Key.NumPad2:
                case Key.D2:
                    return 1;

                case Key.NumPad3:
                case Key.D3:
                    return 2;

                case Key.NumPad4:
                case Key.D4:
                    return 3;

                case Key.NumPad5:
                case Key.D5:
                    return 4;

                case Key.NumPad6:
                case Key.D6:
                    return 5;

                case Key.NumPad7:
                case Key.D7:
                    return 6;

                case Key.NumPad8:
                case Key.D8:
                    return 7;
            }

            // The key handler never reaches this, because its range check admits only the eight
            // mapped keys of each row.
            throw new ArgumentException("Needs to be digit");
        }
        public void Dispose()
        {
            // Unlike Finish, this does not dispose the view model.
            this.timer.Stop();
            this.connector?.Dispose();
        }
    }
}
