using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Branelor.ValveControl.Utilities;
using Branelor.ValveControl.ViewModels;
using Microsoft.Win32;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for ProtocolView.xaml, the protocol editor
    /// </summary>
    public partial class ProtocolView : UserControl
    {
        /// <summary>
        /// Column of the current cell as ProtocolViewModel counts it: 0 for the duration, 1 to n for
        /// the valves, -1 for the start time.
        /// </summary>
        public static readonly DependencyProperty CurrentColumnIndexProperty = DependencyProperty.Register(
            "CurrentColumnIndex", typeof(int), typeof(ProtocolView), new PropertyMetadata(-1));

        private const string protocolFileFilter = "Protocol files (*.csv)|*.csv";
        private readonly ValveListIndexToLabelConverter converter = new ValveListIndexToLabelConverter();

        /// <summary>
        /// Number of valve columns built by the last Initialize
        /// </summary>
        public int ValveColumns { get; private set; }

        public int CurrentColumnIndex
        {
            get { return (int)GetValue(CurrentColumnIndexProperty); }
            set { SetValue(CurrentColumnIndexProperty, value); }
        }

        public ProtocolView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ProtocolViewModel oldViewModel)
            {
                oldViewModel.EvtUpdateLayout -= OnUpdateLayout;
                oldViewModel.PropertyChanged -= OnDataContextPropertyChanged;
            }

            if (e.NewValue is ProtocolViewModel newViewModel)
            {
                newViewModel.EvtUpdateLayout += OnUpdateLayout;
                newViewModel.PropertyChanged += OnDataContextPropertyChanged;
            }
        }

        /// <summary>
        /// A simulator's valve count can change with the protocol; the valve columns follow it.
        /// </summary>
        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProtocolViewModel.ValveCount) && sender is ProtocolViewModel pvm && pvm.ValveCount != ValveColumns)
            {
                Initialize(pvm.ValveCount);
            }
        }

        /// <summary>
        /// Brings the selected row into view after rows were added.
        /// </summary>
        private void OnUpdateLayout(object sender, EventArgs e)
        {
            DataGrid.UpdateLayout();
            if (DataGrid.SelectedItem != null)
            {
                DataGrid.ScrollIntoView(DataGrid.SelectedItem);
            }
        }

        private void OnCurrentCellChanged(object sender, EventArgs e)
        {
            // The start time column comes first, so the duration column is counted as 0.
            CurrentColumnIndex = DataGrid.CurrentColumn == null ? -1 : DataGrid.CurrentColumn.DisplayIndex - 1;
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Open protocol", Filter = protocolFileFilter };
            if (DataContext is ProtocolViewModel pvm && dialog.ShowDialog() == true)
            {
                pvm.LoadFromFile(dialog.FileName);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Title = "Save protocol", Filter = protocolFileFilter };
            if (DataContext is ProtocolViewModel pvm && dialog.ShowDialog() == true)
            {
                pvm.SaveToFile(dialog.FileName);
            }
        }

        /// <summary>
        /// Builds one valve column per valve between the duration column and the last column: an
        /// editable valve name header and a valve button that toggles the row's valve.
        /// </summary>
        /// <param name="valveCount">Number of valves</param>
        public void Initialize(int valveCount)
        {
            // the start time, duration and last columns stay
            for (int columnIndex = DataGrid.Columns.Count - 2; columnIndex > 1; columnIndex--)
            {
                DataGrid.Columns.RemoveAt(columnIndex);
            }

            ValveColumns = valveCount;
            for (int i = 0; i < ValveColumns; i++)
            {
                FrameworkElementFactory header = new FrameworkElementFactory(typeof(FocusingTextBox));
                header.SetValue(TextBox.TextProperty, new Binding("Valves") { Source = DataContext, Converter = converter, ConverterParameter = i, Mode = BindingMode.OneWay });
                header.SetValue(WidthProperty, 70.0);
                header.SetValue(TagProperty, i);
                header.AddHandler(LostFocusEvent, new RoutedEventHandler(OnValveLabelLostFocus));

                FrameworkElementFactory cell = new FrameworkElementFactory(typeof(ValveButton));
                cell.SetValue(ValveButton.IsCheckedProperty, new Binding($"States[{i}].State") { Mode = BindingMode.OneWay, Converter = new ValveStateToBoolConverter() });
                cell.SetValue(ValveButton.ValveStateProperty, new Binding($"States[{i}].State"));
                cell.SetValue(ValveButton.CommandProperty, new Binding("CmdToggle"));
                cell.SetValue(ValveButton.CommandParameterProperty, i);

                DataGrid.Columns.Insert(i + 2, new DataGridTemplateColumn
                {
                    HeaderTemplate = new DataTemplate { VisualTree = header },
                    CellTemplate = new DataTemplate { VisualTree = cell },
                    Width = new DataGridLength(70),
                    IsReadOnly = true
                });
            }
        }

        private void OnValveLabelLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is FocusingTextBox textBox && textBox.Tag is int index && DataContext is ProtocolViewModel pvm && index < pvm.Valves.Count)
            {
                pvm.Valves[index].Label = textBox.Text;
            }
        }
    }
}
