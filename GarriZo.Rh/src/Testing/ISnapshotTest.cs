/*
 * Contract for a test that asynchronously produces a Snapshot.
 */
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    public interface ISnapshotTest
    {
        Task<Snapshot> RunAsync();
    }
}
