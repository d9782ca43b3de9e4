// Stand-in for the SimHub host's button styles: plain WPF buttons.
using System.Windows.Controls;

namespace SimHub.Plugins.Styles
{
    public class SHButtonPrimary : Button
    {
    }

    public class SHButtonSecondary : Button
    {
    }
}
