/*
 * Starts the host with the GarriZo command and no licence URL or input lines. The panel printed
 * before the plug-in data must show only the sign-in view, with no Massing in it, while the
 * default data still lists an empty building list.
 */
using Xunit;

namespace GarriZo.Tests.Host
{
    public class StartTests
    {
        [Fact]
        public void GarriZoCommand_LoadsThePlugInWritesDefaultDataAndShowsTheSignInView()
        {
            var output = HostRun.Run(null, null);

            Assert.Contains("Loaded GarriZo.Rh", output);
            Assert.Contains("Command GarriZo: Success", output);
            Assert.Contains("Panel UnifiedForm:", output);
            Assert.Contains("GarriZo requires an active license", output);
            Assert.Contains("[Sign In]", output);
            Assert.DoesNotContain("Massing", output.Substring(output.IndexOf("Panel UnifiedForm:"), output.IndexOf("Plug-in data:") - output.IndexOf("Panel UnifiedForm:")));
            Assert.Contains("{\"MassingPluginData\":{\"Buildings\":[]", output);
            Assert.Contains("Closed.", output);
        }
    }
}
