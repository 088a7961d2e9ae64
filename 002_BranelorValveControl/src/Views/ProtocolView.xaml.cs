using System.Windows.Controls;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for ProtocolView.xaml
    /// </summary>
    public partial class ProtocolView : UserControl
    {
        /// <summary>
        /// Number of valve columns built by the last Initialize
        /// </summary>
        public int ValveColumns { get; private set; }

        public ProtocolView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the valve columns
        /// </summary>
        /// <param name="valveCount">Number of valves</param>
        public void Initialize(int valveCount)
        {
            ValveColumns = valveCount;
        }
    }
}
