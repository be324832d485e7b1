/*
 * Marks this installer for InstallUtil, registering the LocalSystem service named
 * LogisticsTracking.
 */
using System.ComponentModel;

namespace LogisticsTrackingService
{
    [RunInstaller(true)]
    public partial class Installer1 : System.Configuration.Install.Installer
    {
        public Installer1()
        {
            InitializeComponent();
        }
    }
}
