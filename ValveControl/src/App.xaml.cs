using System.Windows;

namespace ValveControl
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App
	{
	}
}
