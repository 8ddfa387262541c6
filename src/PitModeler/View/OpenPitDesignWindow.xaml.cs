/*
 * Code-behind for OpenPitDesignWindow. The constructor only loads the XAML layout; no other
 * behavior is defined in this code.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace PitModeler.View
{
    /// <summary>
    /// Interaction logic for OpenPitDesignWindow.xaml
    /// </summary>
    public partial class OpenPitDesignWindow: Window
    {
        public OpenPitDesignWindow()
        {
            InitializeComponent();
        }
    }
}
