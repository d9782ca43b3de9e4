using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace SimHubDaltaNix
{
    /// <summary>
    /// Device manager: the list of linked LED boards and, for the selected one, its LEDs
    /// and their rules.
    /// </summary>
    public partial class DaltaNixSettingsControl : UserControl
    {

        private readonly DaltaNixPlugin plugin;

        private DaltaNixControllerSettings selected;

        public static readonly double MaxBrightness = DaltaNixProtocol.MaxBrightness;

        /// <summary>
        /// Enum.GetValues returns members in ascending numeric order, so these dropdowns list
        /// options by value rather than by declaration order.
        /// </summary>
        public static readonly Array CriteriaItems = Enum.GetValues(typeof(DaltaNixCriteria));
        public static readonly Array OperatorItems = Enum.GetValues(typeof(DaltaNixOperator));
        public static readonly Array BlinkWhenItems = Enum.GetValues(typeof(DaltaNixBlinkWhen));

        /// <summary>All telemetry, grouped by category, for the rule editor's dropdown.</summary>
        public static readonly ListCollectionView LedDataItems = Categorized();

        /// <summary>
        /// Engine used for the formula live preview, in its own instance.
        /// </summary>
        public static readonly SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon.NCalcEngineBase PreviewEngine =
            new SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon.NCalcEngineBase();

        public DaltaNixSettingsControl()
        {
            InitializeComponent();
        }

        public DaltaNixSettingsControl(DaltaNixPlugin plugin) : this()
        {
            this.plugin = plugin;
            DataContext = plugin;

            plugin.Controllers.CollectionChanged += Controllers_CollectionChanged;

            // Closing the window ends any LED test on the selected board and writes the settings.
            // It also drops the handlers on the plugin's long-lived objects, so a closed control
            // is not kept alive and reacting.
            Unloaded += (s, e) =>
            {
                plugin.Controllers.CollectionChanged -= Controllers_CollectionChanged;
                // Stop test mode when the settings window is closed.
                if (selected != null) { selected.TestMode = false; selected.PropertyChanged -= Selected_PropertyChanged; }
                plugin.SaveSettings();
            };

            // Shown again: the handlers come back (removed first, as the first load already has
            // them) and the screen catches up with changes it missed.
            Loaded += (s, e) =>
            {
                plugin.Controllers.CollectionChanged -= Controllers_CollectionChanged;
                plugin.Controllers.CollectionChanged += Controllers_CollectionChanged;
                if (selected != null) { selected.PropertyChanged -= Selected_PropertyChanged; selected.PropertyChanged += Selected_PropertyChanged; }
                Controllers_CollectionChanged(this, null);
                UpdateForgetButton();
            };

            UpdateEmptyState();
            // Selecting the first board here raises SelectionChanged, which fills and shows
            // DevicePanel.
            if (plugin.Controllers.Count > 0) DeviceList.SelectedIndex = 0;
        }

        private static ListCollectionView Categorized()
        {
            // ListCollectionView needs an IList, so the telemetry list is copied once when the
            // type is initialised. Later changes to the source sequence are not seen.
            ListCollectionView view = new ListCollectionView(DaltaNixTelemetry.All.ToList());
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DaltaNixDataInfo.Category)));
            return view;
        }

        private void Controllers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateEmptyState();
            // Reselects the first board when nothing is selected, for instance after the selected
            // board is removed or when the first board arrives.
            if (DeviceList.SelectedItem == null && plugin.Controllers.Count > 0)
                DeviceList.SelectedIndex = 0;
        }

        private void UpdateEmptyState()
        {
            NoDevicesText.Visibility = plugin.Controllers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DeviceList.Visibility = plugin.Controllers.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The previous board leaves test mode and drops the handler before the switch.
            // Otherwise it would keep testing and keep updating the Forget button for another
            // board.
            if (selected != null)
            {
                selected.TestMode = false;
                selected.PropertyChanged -= Selected_PropertyChanged;
            }

            selected = DeviceList.SelectedItem as DaltaNixControllerSettings;
            DevicePanel.DataContext = selected;
            DevicePanel.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;

            if (selected != null)
            {
                selected.PropertyChanged += Selected_PropertyChanged;
                // Preselects the first LED so Test LED has a target.
                LedList.SelectedIndex = 0;
            }

            UpdateForgetButton();
        }

        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DaltaNixControllerSettings.IsConnected))
                Dispatcher.BeginInvoke(new Action(UpdateForgetButton));
        }

        private void UpdateForgetButton()
        {
            // Only a disconnected board can be forgotten.
            ForgetButton.IsEnabled = selected != null && !selected.IsConnected;
        }

        private void Forget_Click(object sender, RoutedEventArgs e)
        {
            plugin.Forget(selected);
        }

        private void TestLed_Click(object sender, RoutedEventArgs e)
        {
            DaltaNixLed led = LedList.SelectedItem as DaltaNixLed;
            // Nothing happens when no LED is selected.
            if (led != null) plugin.TestLed(selected, led.Index);
        }

        private void TestAll_Click(object sender, RoutedEventArgs e)
        {
            // -1 is the index this control passes to mean every LED.
            plugin.TestLed(selected, -1);
        }

    }

    /// <summary>
    /// Shows an enum value as its description text; anything else is passed through unchanged.
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Enum e = value as Enum;
            // Non-enum values are returned as they are, so the converter can sit on bindings of
            // any type.
            return e == null ? value : DaltaNixTelemetry.Describe(e);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

    /// <summary>Hides an element while its bound value is null.</summary>
    public class NotNullToVisibilityConverter : IValueConverter
    {

        public static readonly NotNullToVisibilityConverter Instance = new NotNullToVisibilityConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

}
