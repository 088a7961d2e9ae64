/*
 * Shows a protocol's rows in a DataGrid and builds one template column per valve between the
 * grid's first and last columns. The view listens to PropertyChanged on whatever ProtocolViewModel
 * is its DataContext. A SelectedRowIndex change moves the grid selection, and a ValveCount change
 * rebuilds the valve columns through Initialize. Each header is a text box whose label goes back
 * to the view model's Valves list on lost focus. Each cell is a disabled valve button showing that
 * row's valve state.
 */
using Branelor.ValveControl.Utilities;
using Branelor.ValveControl.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for ProtocolRunningView.xaml
    /// </summary>
    public partial class ProtocolRunningView : UserControl
    {
        /// <summary>
        /// One instance serves every header binding; the converter parameter tells it which valve
        /// index to label.
        /// </summary>
        private ValveListIndexToLabelConverter converter;

        /// <summary>
        /// Accessor of field 'valveColumns'
        /// </summary>
        public int ValveColumns { get; private set; }

        /// <summary>
        /// Constructor of 'ProtocolRunningView' class
        /// </summary>
        public ProtocolRunningView()
        {
            converter = new ValveListIndexToLabelConverter();
            InitializeComponent();

            // Hooking this event lets the view-model subscription follow every later DataContext
            // change.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so a
        /// replaced view model no longer drives this grid; contexts of other types are ignored.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                ProtocolViewModel pvm = e.OldValue as ProtocolViewModel;
                if (pvm != null)
                {
                    pvm.PropertyChanged -= OnDataContextPropertyChanged;
                }
            }

            if (e.NewValue != null)
            {
                ProtocolViewModel pvm = e.NewValue as ProtocolViewModel;
                if (pvm != null)
                {
                    pvm.PropertyChanged += OnDataContextPropertyChanged;
                }
            }                   
        }

        /// <summary>
        /// Keeps the grid selection in step with SelectedRowIndex and the valve columns in step
        /// with ValveCount.
        /// </summary>
        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedRowIndex")
            {
                ProtocolViewModel pvm = this.DataContext as ProtocolViewModel;
                if (pvm != null)
                {
                    // An index inside the row range selects and scrolls to that row; any other
                    // index falls back to row 0, e.g. index 7 with 5 rows selects row 0, and an
                    // empty grid is left as is.
                    if ((pvm.SelectedRowIndex >= 0) && (DataGrid.Items.Count > pvm.SelectedRowIndex))
                    {
                        DataGrid.SelectedItem = DataGrid.Items[pvm.SelectedRowIndex];
                        DataGrid.ScrollIntoView(DataGrid.SelectedItem);
                    }
                    else if (DataGrid.Items.Count > 0)
                    {
                        DataGrid.SelectedItem = DataGrid.Items[0];
                        DataGrid.ScrollIntoView(DataGrid.SelectedItem);
                    }
                }
            }
            else if (e.PropertyName == "ValveCount" && sender is ProtocolViewModel vm && vm.ValveCount != ValveColumns)
            {
                // A simulator's valve count can change with the protocol; the columns follow it.
                Initialize(vm.ValveCount);
            }
        }

        /// <summary>
        /// Initializes the valve columns and updates the window layout dynamically
        /// </summary>
        /// <param name="valveCount">Number of valves</param>
        public void Initialize(int valveCount)
        {
            // Remove filling columns
            for (int columnIndex = DataGrid.Columns.Count - 2; columnIndex > 0; columnIndex--)
            {
                // Removes every column between the first and the last, counting down so removals
                // don't shift indices still to visit; with 5 columns, indices 3, 2 and 1 go and 2
                // remain.
                DataGrid.Columns.RemoveAt(columnIndex);
            }

            // Stored so the ValveCount handler can skip a rebuild when the count hasn't changed.
            ValveColumns = valveCount;

            for (int i = 0; i < ValveColumns; i++)
            {
                DataGridTemplateColumn column = new DataGridTemplateColumn();
                column.IsReadOnly = true;
                
                // Create header column binding
                Binding headerBinding = new Binding("Valves")
                {
                    Source = this.DataContext,
                    Converter = converter,
                    ConverterParameter = i,
                    Mode = BindingMode.OneWay
                };

                // Create header column
                FrameworkElementFactory headerFactory = new FrameworkElementFactory(typeof(FocusingTextBox));
                // The header binding takes the DataContext of this moment as a fixed source, so
                // Initialize needs the view model set first; being one-way, edits come back only
                // through OnTextBoxLostFocus.
                headerFactory.SetValue(TextBox.TextProperty, headerBinding);
                headerFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
                headerFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                headerFactory.SetValue(MarginProperty, new Thickness(0));
                headerFactory.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Left);
                headerFactory.SetValue(WidthProperty, 70.0);
                // FindResource throws if no reachable resource has this key.
                headerFactory.SetValue(StyleProperty, this.FindResource("ValveLabelTextBox"));
                headerFactory.SetValue(FontSizeProperty, 12.0);
                // The Tag carries the valve index that OnTextBoxLostFocus uses to pick the valve
                // to relabel.
                headerFactory.SetValue(TagProperty, i);
                headerFactory.AddHandler(TextBox.LostFocusEvent, new RoutedEventHandler(OnTextBoxLostFocus));

                // Create header template
                DataTemplate headerTemplate = new DataTemplate()
                {
                    VisualTree = headerFactory
                };

                // Set DataGridColumn properties
                column.HeaderTemplate = headerTemplate;
                column.Width = new DataGridLength(70);
                column.MinWidth = 70;

                // Create valve toggle button generation binding
                Binding cellBinding = new Binding(String.Format("States[{0}].State", i)) { Mode = BindingMode.OneWay, Converter = new ValveStateToBoolConverter() };
                // These bindings have no source, so they resolve against each row item: its
                // States[i].State and its CmdToggle command, called with the valve index.
                Binding tbStateBinding = new Binding(String.Format("States[{0}].State", i));
                Binding tbCmdToggleBinding = new Binding("CmdToggle");

                // Create cell column
                FrameworkElementFactory cellFactory = new FrameworkElementFactory(typeof(ValveButton));
                cellFactory.SetValue(ValveButton.IsCheckedProperty, cellBinding);
                cellFactory.SetValue(ValveButton.CommandProperty, tbCmdToggleBinding);
                cellFactory.SetValue(ValveButton.CommandParameterProperty, i);
                cellFactory.SetValue(ValveButton.ValveStateProperty, tbStateBinding);

                Style dataTemplateStyle = this.FindResource("ProtocolValve") as Style;
                cellFactory.SetValue(StyleProperty, dataTemplateStyle);
                // The local value disables the button, so cells show state but don't take clicks.
                cellFactory.SetValue(IsEnabledProperty, false);

                // Create cell template
                DataTemplate cellTemplate = new DataTemplate()
                {
                    VisualTree = cellFactory
                };
                column.CellTemplate = cellTemplate;

                // Inserting at i + 1 keeps valve columns in index order after the first column and
                // before the last one.
                DataGrid.Columns.Insert(i + 1, column);
            }
        }

        /// <summary>
        /// Writes an edited header label to the valve at the box's Tag index; a missing view model,
        /// a non-int tag or an index outside Valves changes nothing.
        /// </summary>
        private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            FocusingTextBox textbox = sender as FocusingTextBox;
            if(textbox != null)
            {
                ProtocolViewModel pvm = this.DataContext as ProtocolViewModel;
                if (pvm != null)
                {
                    if (textbox.Tag is int index)
                    {
                        if (pvm.Valves.Count > index && index >= 0)
                        {
                            pvm.Valves[index].Label = textbox.Text;
                        }                        
                    }                    
                }
            }            
        }
    }
}
