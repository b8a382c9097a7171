using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

 namespace PrisaDex
{
    /// <summary>
    /// This class represents the monitor pane of the Zennelor temperature controller.
    /// </summary>
    public partial class ZennelorMk2000BMonitor
    {
        private readonly ZennelorMk2000BMonitorViewModel viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZennelorMk2000BMonitor"/> class. 
        /// </summary>
        public ZennelorMk2000BMonitor(ZennelorMk2000BMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            this.viewModel = viewModel;
        }

        /// <summary>
        /// A mouse-up on the primary reading opens the setpoint dialog while the command can
        /// execute, that is while the driver is connected.
        /// </summary>
        private void Primary_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.ChangeSetpointCommand.CanExecute())
                viewModel.ChangeSetpointCommand.Execute();
        }
    }
}
