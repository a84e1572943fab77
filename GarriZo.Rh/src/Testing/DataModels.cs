using GarriZo.DetailedMassing;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Facade;
using GarriZo.Facade.StateManagement;
using GarriZo.Rh.Forms;
using System.Collections.Generic;
using System.Linq;

namespace GarriZo.Testing.DataModels
{
    /// <summary>
    /// What the unified panel shows: which view and tab, the license texts and the preview
    /// buttons.
    /// </summary>
    public class FormDataModel
    {
        public FormDataModel(UnifiedForm form)
        {
            UiState = form.GetUiStateForTesting();
            LicenseSummary = form.GetLicenseSummaryTextForTesting();
            LicensePrompt = form.GetLicensePromptTextForTesting();
            LicenseConnectionStatus = form.GetLicenseConnectionStatusTextForTesting();
            TabTitles = form.Tabs?.Pages.Select(p => p.Text).ToList() ?? new List<string>();
            SelectedTabIndex = form.Tabs?.SelectedIndex ?? -1;
            MassingPreviewButton = form.MassingForm?.ToggleConduitButton?.Text;
            FacadePreviewButton = form.FacadeForm?.ToggleConduitButton?.Text;
        }

        public string UiState { get; set; }
        public string LicenseSummary { get; set; }
        public string LicensePrompt { get; set; }
        public string LicenseConnectionStatus { get; set; }
        public List<string> TabTitles { get; set; }
        public int SelectedTabIndex { get; set; }
        public string MassingPreviewButton { get; set; }
        public string FacadePreviewButton { get; set; }
    }

    /// <summary>
    /// The massing designer's state as the plug-in saves it in the document.
    /// </summary>
    public class MassingDesignerModel
    {
        public MassingDesignerModel(MassingDesigner designer)
        {
            PluginData = MassingDesigner.PluginToSaveData(designer);
        }

        public MassingPluginData PluginData { get; set; }
    }

    /// <summary>
    /// The facade designer's state as the plug-in saves it in the document.
    /// </summary>
    public class FacadeDesignerModel
    {
        public FacadeDesignerModel(FacadeDesigner designer)
        {
            PluginData = FacadeDesigner.PluginToSaveData(designer);
        }

        public FacadePluginData PluginData { get; set; }
    }
}
