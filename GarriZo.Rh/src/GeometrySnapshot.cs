/*
 * Holds a named object's minimum and maximum X, Y and Z values and a face count, all set through
 * the constructor and left publicly settable afterwards.
 */
namespace GarriZo
{
    public class GeometrySnapshot
    {
        public string name { get; set; } // Name of the object/model
        public double minX { get; set; }
        public double minY { get; set; }
        public double minZ { get; set; }
        public double maxX { get; set; }
        public double maxY { get; set; }
        public double maxZ { get; set; }
        public int faceCount { get; set; } = 0; // Number of faces, default is 0

        /// <summary>
        /// Every value comes from the arguments, so the faceCount initializer is always
        /// overwritten, with 0 when the caller omits the count.
        /// </summary>
        public GeometrySnapshot(string name, double minX, double minY, double minZ, double maxX, double maxY, double maxZ, int faceCount = 0)
        {
            this.name = name;
            this.minX = minX;
            this.minY = minY;
            this.minZ = minZ;
            this.maxX = maxX;
            this.maxY = maxY;
            this.maxZ = maxZ;
            this.faceCount = faceCount;
        }
    }
}
