/*
 * Shows a resizable Eto dialog that lists Argos translation packages for one source and target
 * language pair, and lets the user install or remove the selected package.
 * ArgosLocalSetupService.GetPackagesAsync supplies the list, which is copied into _packages and
 * bound to the grid; it loads when the dialog is shown and again on Refresh. Install and Remove
 * share one pattern: open an ArgosOperationDialog, stream the service's progress lines into it,
 * call the matching service method, then reload the list on success. The status label reports each
 * stage and any error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services;

namespace RhinoTranslatePlugin.UI
{
    public sealed class ArgosPackageManagerDialog : Dialog<bool>
    {
        private readonly PluginSettings _settings;
        private readonly string _sourceLanguage;
        private readonly string _targetLanguage;
        private readonly GridView _grid;
        private readonly Label _status;
        /// <summary>
        /// Starts empty so the field is non-null before the first load; each refresh replaces it
        /// with a new list, and that same instance becomes the grid's DataStore.
        /// </summary>
        private List<ArgosPackageInfo> _packages = new List<ArgosPackageInfo>();

        public ArgosPackageManagerDialog(PluginSettings settings, string sourceLanguage, string targetLanguage)
        {
            _settings = settings;
            _sourceLanguage = sourceLanguage;
            _targetLanguage = targetLanguage;
            Title = "Argos Language Pairs";
            ClientSize = new Size(980, 540);
            Padding = 12;
            Resizable = true;

            _grid = BuildGrid();
            _status = new Label { Text = "Refresh packages to view available and installed language pairs." };

            var refreshButton = new Button { Text = "Refresh" };
            // The handlers only await the async methods. Each method reports service errors in the
            // status label instead of letting them escape the click event.
            refreshButton.Click += async (_, __) => await RefreshPackagesAsync();

            var installButton = new Button { Text = "Install Selected" };
            installButton.Click += async (_, __) => await InstallSelectedAsync();

            var removeButton = new Button { Text = "Remove Selected" };
            removeButton.Click += async (_, __) => await RemoveSelectedAsync();

            var closeButton = new Button { Text = "Close" };
            // The dialog result is true however it is closed through this button, whether or not
            // anything was installed or removed.
            closeButton.Click += (_, __) => Close(true);

            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { refreshButton, installButton, removeButton, null, closeButton }
                    },
                    new StackLayoutItem(_grid, true),
                    _status
                }
            };

            // Loading on Shown fills the grid without the user having to press Refresh first.
            Shown += async (_, __) => await RefreshPackagesAsync();
        }

        private GridView BuildGrid()
        {
            var grid = new GridView { ShowHeader = true };
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Pair",
                DataCell = new TextBoxCell { Binding = Binding.Property<ArgosPackageInfo, string>(x => x.PairLabel) },
                Width = 220
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Code",
                DataCell = new TextBoxCell { Binding = Binding.Property<ArgosPackageInfo, string>(x => x.Code) },
                Width = 150
            });
            // Boolean flags are shown as "Yes"/"No" text through a computed binding, not as check
            // boxes.
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Installed",
                DataCell = new TextBoxCell { Binding = Binding.Property<ArgosPackageInfo, string>(x => x.Installed ? "Yes" : "No") },
                Width = 80
            });
            // SelectedPair is set by the service, which receives this dialog's source and target
            // languages.
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Selected Pair",
                DataCell = new TextBoxCell { Binding = Binding.Property<ArgosPackageInfo, string>(x => x.SelectedPair ? "Yes" : "No") },
                Width = 100
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Version",
                DataCell = new TextBoxCell { Binding = Binding.Property<ArgosPackageInfo, string>(x => x.Version) },
                Width = 80
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Description",
                DataCell = new TextBoxCell { Binding = Binding.Property<ArgosPackageInfo, string>(x => x.Description) },
                Width = 300
            });
            return grid;
        }

        private async Task RefreshPackagesAsync()
        {
            try
            {
                _status.Text = "Loading Argos packages...";
                // ConfigureAwait(true) keeps the continuation on the UI context, which the
                // following lines need because they set the grid and label. CancellationToken.None
                // means a load cannot be cancelled from here.
                var packages = await ArgosLocalSetupService.GetPackagesAsync(_settings, _sourceLanguage, _targetLanguage, CancellationToken.None).ConfigureAwait(true);
                _packages = packages.ToList();
                _grid.DataStore = _packages;
                // An empty result still clears the grid, because DataStore was already replaced
                // above.
                if (_packages.Count == 0)
                {
                    _status.Text = "No Argos packages were returned.";
                    return;
                }

                // For example, if one package has SelectedPair and Installed both true, the "is
                // installed" message appears. If the flagged pair exists but is not installed, or
                // no package is flagged, the "not installed yet" message appears.
                var hasSelectedPairInstalled = _packages.Any(x => x.SelectedPair && x.Installed);
                _status.Text = hasSelectedPairInstalled
                    ? $"Loaded {_packages.Count} packages. Selected language pair is installed."
                    : $"Loaded {_packages.Count} packages. Selected language pair is not installed yet.";
            }
            catch (Exception ex)
            {
                // On failure, _packages and the grid keep their previous contents, because they
                // are only reassigned after the awaited call returns.
                _status.Text = "Failed to load Argos packages: " + ex.Message;
            }
        }

        private async Task InstallSelectedAsync()
        {
            var package = GetSelectedPackage();
            if (package == null)
            {
                _status.Text = "Select a package to install.";
                return;
            }

            _status.Text = "Installing " + package.Code + "...";
            var dialog = new ArgosOperationDialog("Install " + package.Code);
            // Progress<string> is created on the UI thread, so each reported line is posted back
            // to it before being appended to the log.
            var progress = new Progress<string>(line => dialog.AppendLog(line));
            // The returned task is not awaited, so the install starts while the log dialog is
            // open.
            dialog.ShowModalAsync(RhinoEtoApp.MainWindow);
            try
            {
                await ArgosLocalSetupService.InstallPackageAsync(_settings, package.Code, CancellationToken.None, progress).ConfigureAwait(true);
                dialog.MarkCompleted("Installed " + package.Code + ".");
                // A successful install overwrites the "Installing ..." status with the refresh's
                // own message. RefreshPackagesAsync catches its own errors, so a failed reload
                // never reaches the catch below.
                await RefreshPackagesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // After a failure the list is not reloaded. The status text is reused as the
                // dialog's completion message.
                _status.Text = "Failed to install package: " + ex.Message;
                dialog.AppendLog(ex.Message);
                dialog.MarkCompleted(_status.Text);
            }
        }

        private async Task RemoveSelectedAsync()
        {
            var package = GetSelectedPackage();
            if (package == null)
            {
                _status.Text = "Select a package to remove.";
                return;
            }

            _status.Text = "Removing " + package.Code + "...";
            var dialog = new ArgosOperationDialog("Remove " + package.Code);
            var progress = new Progress<string>(line => dialog.AppendLog(line));
            // Same flow as install: the log dialog stays open while removal runs, and a successful
            // removal triggers a reload.
            dialog.ShowModalAsync(RhinoEtoApp.MainWindow);
            try
            {
                await ArgosLocalSetupService.RemovePackageAsync(_settings, package.Code, CancellationToken.None, progress).ConfigureAwait(true);
                dialog.MarkCompleted("Removed " + package.Code + ".");
                await RefreshPackagesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _status.Text = "Failed to remove package: " + ex.Message;
                dialog.AppendLog(ex.Message);
                dialog.MarkCompleted(_status.Text);
            }
        }

        private ArgosPackageInfo GetSelectedPackage()
        {
            // The as-cast yields null when there is no selected row, which both actions check
            // before doing anything.
            return _grid.SelectedItem as ArgosPackageInfo;
        }
    }
}
