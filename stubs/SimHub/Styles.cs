// Stand-in for SimHub's styled buttons, named by the plug-in's settings page (XAML). Plain WPF buttons.
namespace SimHub.Plugins.Styles
{
    public class SHLinkButton : System.Windows.Controls.Button
    {
    }

    public class SHButtonPrimary : System.Windows.Controls.Button
    {
    }

    public class SHButtonSecondary : System.Windows.Controls.Button
    {
    }
}
