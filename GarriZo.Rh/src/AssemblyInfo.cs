using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("GarriZo.Tests")]
