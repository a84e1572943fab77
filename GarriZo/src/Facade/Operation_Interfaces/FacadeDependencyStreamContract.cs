/*
 * Keeps two parallel lists: a unique stream that holds one entry per definition index, and an
 * instance stream filled by copying entries out of it. RegisterUniqueByIndex writes a slot,
 * padding with nulls as needed. TryAppendInstanceFromUniqueIndex appends from a slot that must
 * already hold a value, so registration has to come first. HasInstanceDependencyParity checks an
 * operation's instance count against a dependency stream count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// Facade dependency semantics contract:
    /// unique_stream stores one representative per unique definition signature.
    /// instance_stream appends one entry per instance emission.
    /// unique_index (or equivalent definition index) is the canonical mapping key.
    /// </summary>
    public static class FacadeDependencyStreamContract
    {
        public static void RegisterUniqueByIndex<T>(
            List<T> uniqueStream,
            int uniqueIndex,
            T value,
            Func<T, T> duplicator = null) where T : class
        {
            if (uniqueStream == null || uniqueIndex < 0 || value == null)
                return;

            // Pads with nulls so the index can be assigned directly; for example, Count 2 and
            // index 4 adds three nulls at 2, 3 and 4. Registering the same index again overwrites
            // the slot.
            while (uniqueStream.Count <= uniqueIndex)
                uniqueStream.Add(null);

            // The optional duplicator lets the caller store a copy instead of sharing the caller's
            // reference.
            uniqueStream[uniqueIndex] = duplicator != null ? duplicator(value) : value;
        }

        public static bool TryAppendInstanceFromUniqueIndex<T>(
            List<T> instanceStream,
            List<T> uniqueStream,
            int uniqueIndex,
            Func<T, T> duplicator = null) where T : class
        {
            if (instanceStream == null || uniqueStream == null)
                return false;
            if (uniqueIndex < 0 || uniqueIndex >= uniqueStream.Count)
                return false;

            T sourceValue = uniqueStream[uniqueIndex];
            // Padding slots that were never registered stay null, and rejecting them keeps nulls
            // out of the instance stream.
            if (sourceValue == null)
                return false;

            instanceStream.Add(duplicator != null ? duplicator(sourceValue) : sourceValue);
            return true;
        }

        public static bool HasInstanceDependencyParity(FacadeOperation operation, int dependencyCount, out string detail)
        {
            detail = string.Empty;
            if (operation == null)
                return false;

            // A null instance list counts as zero, so a dependency count of 0 still matches.
            int instanceCount = operation.FacadeBlockInstances?.Count ?? 0;
            if (instanceCount == dependencyCount)
                return true;

            // Invariant culture keeps the detail text identical on every machine.
            detail = string.Format(
                CultureInfo.InvariantCulture,
                "instance_count={0}, dependency_stream_count={1}",
                instanceCount,
                dependencyCount);
            return false;
        }
    }
}
