using System.Windows;

namespace CALDAFEN.MouseEffects
{
	public partial class App : Application
	{
	}
}
