using System.Windows;
using MCLauncher.Core;

namespace MCLauncher;

public partial class App : Application
{
}
