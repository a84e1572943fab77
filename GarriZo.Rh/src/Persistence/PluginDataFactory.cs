/*
 * Builds a PluginData snapshot by converting both designers to save data with the same fixed
 * numeric arguments, leaving the panel fields at their defaults of closed and 0 by 0.
 */
using GarriZo.DetailedMassing;
using GarriZo.Facade;

namespace GarriZo.Persistence
{
	public static class PluginDataFactory
	{
		public static PluginData CreatePluginData(MassingDesigner massing, FacadeDesigner facade)
		{
			var massingData = MassingDesigner.PluginToSaveData(massing, 100, 100, 800, 600);
			var facadeData = FacadeDesigner.PluginToSaveData(facade, 100, 100, 800, 600);
			var pluginSaveData = new PluginData(massingData, facadeData);

			return pluginSaveData;
		}
	}
}
