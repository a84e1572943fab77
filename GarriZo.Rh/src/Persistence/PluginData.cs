/*
 * Serializable container bundling the massing and facade designers' save data with the panel's
 * open state and size.
 */
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Facade.StateManagement;
using System;

namespace GarriZo.Persistence
{
	[Serializable]
	public class PluginData
	{
		public MassingPluginData MassingPluginData { get; set; }
		public FacadePluginData FacadePluginData { get; set; }
		public bool IsPanelOpen { get; set; }
		public int PanelWidth { get; set; }
		public int PanelHeight { get; set; }

		/// <summary>
		/// Leaves both data objects null and the panel closed with size 0 by 0.
		/// </summary>
		public PluginData() { }

		public PluginData(MassingPluginData mpd, FacadePluginData fpd, bool isPanelOpen = false, int panelWidth = 0, int panelHeight = 0)
		{
			MassingPluginData = mpd;
			FacadePluginData = fpd;
			IsPanelOpen = isPanelOpen;
			PanelWidth = panelWidth;
			PanelHeight = panelHeight;
		}

	}
}
