using System.Windows;

namespace GarreTia;

public partial class App : Application
{
}
