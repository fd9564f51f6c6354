using System.Windows;

namespace Soldetix.EndUserInstaller;

public sealed partial class InstallerWindow : Window
{
}
