using System.Linq;
using Xunit;
using static GarriZo.Tests.Licensed.BehindLicence;

namespace GarriZo.Tests.Licensed
{
    public class MassingJobTests
    {
        [Fact]
        public void AddBuildingButton_AddsAnEmptyBuildingSection()
        {
            var doc = Open();
            var form = Plugin.MassingPanel;

            Click(form, Ui(() => Buttons(form).First(b => b.Text.Contains("Building")).Text));

            Assert.Single(Plugin.MassingDesigner.BuildingViews);
            Assert.Single(SavedData(doc).MassingPluginData.Buildings);
        }
    }
}
