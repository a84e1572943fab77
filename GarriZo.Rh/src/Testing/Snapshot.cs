using GarriZo.Testing.DataModels;
using System.Collections.Generic;
using System.Drawing;

namespace GarriZo.Testing
{
    /// <summary>
    /// What one test run recorded; parts the test did not ask for stay null.
    /// </summary>
    public class Snapshot
    {
        public Snapshot(string name, string timestamp)
        {
            Name = name;
            Timestamp = timestamp;
        }

        public string Name { get; }
        public string Timestamp { get; }
        public List<GeometrySnapshot> Snapshots { get; set; }
        public Bitmap Bitmap { get; set; }
        public FormDataModel FormDataModel { get; set; }
        public MassingDesignerModel MassingDesignerModel { get; set; }
        public FacadeDesignerModel FacadeDesignerModel { get; set; }
    }
}
