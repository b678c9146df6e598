/*
 * Builds a scrollable WPF settings page whose controls take their starting state from
 * plugin.Settings and pass each user change to the plugin's Set methods. Three bold status lines
 * show the plugin's SubstitutionStatus, PressureStatus and WearStatus text. A dispatcher timer
 * refreshes them every 500 ms, starting with one immediate refresh when the page loads and
 * stopping when it unloads. The whole page is built once in the constructor, so plugin.Settings
 * must already be readable when the control is created.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Caltavel.SimHub {
    /// <summary>The plugin's settings page: the switches, the temperature source and the current state of each replacement. Everything here is UI state; the plugin alone writes SimHub properties.</summary>
    internal sealed class SettingsControl : UserControl {
        public SettingsControl(CaltavelTyres plugin) {
            // MaxWidth with left alignment keeps the long explanatory paragraphs wrapping at a
            // readable width instead of stretching across a wide SimHub window.
            var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(new TextBlock {
                Text = "iRacing tyres in SimHub", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10)
            });
            var replace = new CheckBox {
                Content = "Replace SimHub's iRacing tyre values with Caltavel estimates",
                IsChecked = plugin.Settings.ReplaceStandardChannels, Margin = new Thickness(0, 0, 0, 10)
            };
            // Click is raised only by user interaction, not by the IsChecked assignment above, so
            // building the page never calls back into the plugin; an indeterminate (null) state
            // maps to false.
            replace.Click += (s, e) => plugin.SetReplaceStandardChannels(replace.IsChecked == true);
            panel.Children.Add(replace);
            var temperatures = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            temperatures.Children.Add(new TextBlock {
                Text = "Tyre temperatures", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            });
            var source = new ComboBox { MinWidth = 320 };
            source.Items.Add("Core (carcass): Caltavel tyre twin");
            source.Items.Add("Surface: Caltavel's live estimate");
            // This cast and the reverse cast below depend on item order matching
            // TemperatureSource. A stored value with no matching item gives an index that selects
            // nothing.
            source.SelectedIndex = (int)plugin.Settings.Temperatures;
            // The handler is attached after SelectedIndex is set, so the initial selection does
            // not call SetTemperatures; only a user choice does.
            source.SelectionChanged += (s, e) => plugin.SetTemperatures((TemperatureSource)source.SelectedIndex);
            temperatures.Children.Add(source);
            panel.Children.Add(temperatures);
            panel.Children.Add(Paragraph("On by default. Your dashboards stay as they are: anything that reads SimHub's standard tyre values shows Caltavel's estimates instead. Temperatures cover TyreTemperatureFrontLeft and the other corners, their Inner/Middle/Outer zones and TyresTemperatureAvg/Min/Max, with the core or surface estimate picked above. iRacing's own carcass values are never shown there: they change only in the pit box. CaltavelTyres.FL.CoreC and CaltavelTyres.FL.MeanC carry the core and surface estimates whichever is picked. Pressures cover TyrePressureFrontLeft and the other corners, which iRacing otherwise fills with the constant cold pressure. Plugins that copy these values, such as Lovely, show the estimates too. Dashboards bound to raw iRacing telemetry are not affected."));
            panel.Children.Add(Paragraph("Tyre wear (TyreWearFrontLeft and the other corners, TyresWearAvg/Min/Max) shows Caltavel's tread estimate between pit stops, where iRacing otherwise holds the last pit-entry reading. It needs a set seen fitted new or read at a pit entry, and SimHub's wear scale is learnt from iRacing's own reading before anything is written. CaltavelTyres.FL.TreadEstPct and the other corners carry the estimate as tread remaining, in %."));
            panel.Children.Add(Paragraph("Values change only while you drive your own car in iRacing. Temperatures read 0 until the Zalratro Telemetry Agent has current estimates for all four tyres, and for a car without a Caltavel model. Zones without an estimate read 0. Pressures and tyre wear keep SimHub's values until there is an estimate."));
            panel.Children.Add(Paragraph("Dashboards cannot tell these values from sim data, and colour bands on a dashboard were drawn for the sim's values. CaltavelTyres.Substituting, CaltavelTyres.PressureSubstituting and CaltavelTyres.WearSubstituting are true while values are replaced. Plugins that share telemetry with team-mates, such as Lovely TeamLINQ, share the estimates too."));
            // The three status lines share one style and differ only in margin: a small gap above
            // the first and a larger gap below the last keep them together as one block.
            var status = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2), TextWrapping = TextWrapping.Wrap };
            var pressureStatus = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2), TextWrapping = TextWrapping.Wrap };
            var wearStatus = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(status);
            panel.Children.Add(pressureStatus);
            panel.Children.Add(wearStatus);
            var diagnostics = new CheckBox {
                Content = "Write a diagnostics file once a second (%TEMP%\\Caltavel-SimHub-channels.json)",
                IsChecked = plugin.Settings.WriteDiagnostics, Margin = new Thickness(0, 4, 0, 10)
            };
            // Same pattern as the replace switch: only a user click reaches the plugin, and null
            // counts as off.
            diagnostics.Click += (s, e) => plugin.SetWriteDiagnostics(diagnostics.IsChecked == true);
            panel.Children.Add(diagnostics);
            // The ScrollViewer lets the page scroll vertically when the SimHub window is shorter
            // than the paragraphs.
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Refreshed only while the page is loaded.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // DispatcherTimer ticks run on the UI thread that owns these TextBlocks, so the
            // handler can set their Text directly; it ignores its sender and arguments.
            EventHandler refresh = (s, e) => {
                status.Text = "Temperatures: " + plugin.SubstitutionStatus;
                pressureStatus.Text = "Pressures: " + plugin.PressureStatus;
                wearStatus.Text = "Tyre wear: " + plugin.WearStatus;
            };
            timer.Tick += refresh;
            // The immediate call with null arguments fills the status lines at once instead of
            // leaving them empty until the first 500 ms tick. A later Loaded after an Unloaded
            // restarts the stopped timer.
            Loaded += (s, e) => { refresh(null, null); timer.Start(); };
            Unloaded += (s, e) => timer.Stop();
        }

        /// <summary>
        /// Dims explanatory text slightly with opacity so it reads as secondary to the bold status
        /// lines and checkboxes.
        /// </summary>
        static TextBlock Paragraph(string text) {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Opacity = 0.85 };
        }
    }
}
