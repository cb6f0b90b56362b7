/*
 * Supplies bindings for an upgrade dialog: the tool name, the licence level it was opened with,
 * and two commands that close it through CloseAction, passing true for the free-trial choice and
 * false for purchase.
 */
using Document_Viewer.Commands;
using LicenseApi;
using ApplicationConfig;
using System;
using System.Windows.Input;

namespace DocumentOprations.ViewModels
{
    public class UpgradePopupViewModel : ViewModelBase
    {
        /// <summary>
        /// Set by whoever shows the dialog; while it is null both commands do nothing.
        /// </summary>
        public Action<bool> CloseAction { get; set; }
        public string ToolName => GetObject.GetToolObject().GetToolName();
        public ICommand FreeTrialCommand { get; }
        public ICommand PurchaseCommand { get; }
        public string ToolNames => GetObject.GetToolObject().GetToolName();
        /// <summary>
        /// False only when the tool name equals one fixed product name, hiding the free-trial
        /// button for that tool.
        /// </summary>
        public bool ShowFreeTrialButton => ToolName != "Solrevo Document Viewer";
        public ToolVersion ToolVersion { get; }
        public UpgradePopupViewModel(ToolVersion toolVersion)
        {
            ToolVersion = toolVersion;
            FreeTrialCommand = new RelayCommand(_ =>
            {
                CloseAction?.Invoke(true);
            });

            PurchaseCommand = new RelayCommand(_ =>
            {
                CloseAction?.Invoke(false);
            });
        }
    }
}
