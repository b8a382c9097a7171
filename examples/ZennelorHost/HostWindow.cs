/*
 * Builds a WPF window around one instrument driver. The driver first adds its monitor pane to a
 * MonitorPaneTemplateService, and the window then fetches that pane by the driver's name and binds
 * its text blocks to it. A checkbox connects and disconnects the driver, and a HostRegionManager
 * places the driver's settings tab in a content region. Two buttons run the finish operation off
 * the window's thread or cancel the driver's waiting. Closing the window stops the refresh timer,
 * closes the pane and disconnects the driver, in that order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.Host
{
    /// <summary>
    /// The driver's monitor pane, its connection switch, its settings tab and its finish operation.
    /// </summary>
    public class HostWindow : Window
    {
        public HostWindow(IContainerProvider container, InstrumentDriverBase driver, DeviceSettings settings)
        {
            Title = "Zennelor host";
            SizeToContent = SizeToContent.WidthAndHeight;

            // Every pane the service creates gets this window as owner and the container's ITimer
            // as its refresh timer.
            var templateService = new MonitorPaneTemplateService(this, container.Resolve<ITimer>());
            driver.AddToMonitorPane(templateService);
            // This must come after AddToMonitorPane, because GetTemplate indexes a dictionary and
            // throws if no pane was added under driver.Name. The cast reaches Fault, which the
            // interface lacks.
            var template = (MonitorPaneTemplate)templateService.GetTemplate(driver.Name);
            // The pane refreshes while the window is open.
            template.RefreshTimer.Interval = TimeSpan.FromMilliseconds(ZennelorMk2000BDriver.RefreshTimeInMs);
            template.RefreshTimer.Start();
            // The timer is stopped first so that no refresh tick fires against a closed pane or a
            // disconnected driver.
            Closed += (sender, e) =>
            {
                template.RefreshTimer.Stop();
                template.Close();
                driver.Disconnect();
            };

            // ConnectionSwitchEnabled is read once here, after AddToMonitorPane has run, and is
            // not bound.
            var connection = new CheckBox { Content = "Connected", IsEnabled = template.ConnectionSwitchEnabled };
            // If connecting throws, the box stays ticked and the pane's Fault line shows the
            // message.
            connection.Checked += (sender, e) => Report(template, () => driver.Connected = true, "Connecting failed.");
            connection.Unchecked += (sender, e) => driver.Disconnect();
            // A disconnect from any source, including window close or a failure during the finish
            // operation, unticks the box on the window's thread. The Unchecked handler then calls
            // Disconnect again, but Connected is already false, so the callbacks do not run a
            // second time.
            driver.RegisterDisconnectCallback(() => Dispatcher.Invoke(() => connection.IsChecked = false));

            // The region manager knows only this region name. A tab requested for any other region
            // makes RequestNavigate report failure.
            var settingsRegion = new ContentControl();
            var regionManager = new HostRegionManager(container,
                new Dictionary<string, ContentControl> { ["DeviceSettingsTabRegion"] = settingsRegion });
            settings.ShowProperties(regionManager, settings);

            var finish = new Button { Content = "Run finish operation" };
            // The button stays disabled while the operation runs so that two runs cannot overlap.
            // Report catches failures, so the await always returns, and it resumes on the window's
            // thread to re-enable the button.
            finish.Click += async (sender, e) =>
            {
                finish.IsEnabled = false;
                // The operation is fetched on the window's thread, and only Execute runs on the
                // thread pool.
                var operation = driver.GetFinishOperation();
                await Task.Run(() => Report(template, operation.Execute, "Finish operation failed."));
                finish.IsEnabled = true;
            };
            var cancel = new Button { Content = "Cancel waiting" };
            // The cancel button is never disabled, so it can act while a finish operation is
            // running.
            cancel.Click += (sender, e) => driver.CancelLongRunningProcesses();

            // Setting DataContext to the pane lets every Bound path resolve against it.
            Content = new StackPanel
            {
                Margin = new Thickness(8),
                DataContext = template,
                Children =
                {
                    Bound(new TextBlock { FontWeight = FontWeights.Bold }, nameof(template.Header)),
                    Bound(new TextBlock(), nameof(template.Value)),
                    Bound(new TextBlock(), nameof(template.Status)),
                    Bound(new TextBlock(), nameof(template.Fault)),
                    new ContentControl { Content = template.EmbeddedView },
                    connection,
                    settingsRegion,
                    new StackPanel { Orientation = Orientation.Horizontal, Children = { finish, cancel } },
                },
            };
        }

        /// <summary>
        /// The path is relative to the DataContext inherited from the enclosing panel. The same
        /// block is returned for use inside a collection initializer.
        /// </summary>
        private static TextBlock Bound(TextBlock textBlock, string path)
        {
            textBlock.SetBinding(TextBlock.TextProperty, new Binding(path));
            return textBlock;
        }

        /// <summary>
        /// Any exception becomes the pane's Fault text instead of propagating. For example, message
        /// "Connecting failed." and exception message "X" give "Connecting failed. X".
        /// </summary>
        private static void Report(IMonitorPaneTemplate template, Action action, string message)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                template.ReportMonitorPaneOperationException(exception, message);
            }
        }
    }

    /// <summary>
    /// Fills the host's regions: resolves the view registered under the asked name, hands the
    /// parameters to its view model, shows it and calls back.
    /// </summary>
    public class HostRegionManager : IRegionManager
    {
        private readonly IContainerProvider container;
        private readonly IReadOnlyDictionary<string, ContentControl> regions;

        public HostRegionManager(IContainerProvider container, IReadOnlyDictionary<string, ContentControl> regions)
        {
            this.container = container;
            this.regions = regions;
        }

        /// <summary>
        /// Any failure, such as an unregistered view name, a DataContext that is not a
        /// DeviceSettingsTabViewModelBase or an unknown region, is passed to the callback as a
        /// failed result and is not thrown.
        /// </summary>
        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback,
            NavigationParameters navigationParameters)
        {
            try
            {
                var view = (FrameworkElement)container.Resolve(typeof(object), source);
                ((DeviceSettingsTabViewModelBase)view.DataContext).OnNavigatedTo(new NavigationContext(navigationParameters));
                // Any previous content of the region is replaced.
                regions[regionName].Content = view;
                navigationCallback(new NavigationResult(true));
            }
            catch (Exception exception)
            {
                navigationCallback(new NavigationResult(false, exception));
            }
        }
    }

    /// <summary>
    /// The platform's timer over WPF's DispatcherTimer: ticks on the window's thread.
    /// </summary>
    public class DispatcherTimerAdapter : ITimer
    {
        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the adapter
        /// must be resolved on the window's thread.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();

        public event EventHandler Tick
        {
            // Handlers go straight to the inner timer, so their sender is the DispatcherTimer and
            // not this adapter.
            add => timer.Tick += value;
            remove => timer.Tick -= value;
        }

        public TimeSpan Interval
        {
            get => timer.Interval;
            set => timer.Interval = value;
        }

        public bool IsEnabled => timer.IsEnabled;

        public void Start() => timer.Start();

        public void Stop() => timer.Stop();
    }
}
