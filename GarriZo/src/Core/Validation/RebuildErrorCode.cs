namespace GarriZo.Core.Validation
{
    /// <summary>
    /// Values are explicit, so keep the existing numbers unchanged when adding new codes.
    /// </summary>
    public enum RebuildErrorCode
    {
        None = 0,

        // Generic / fallback
        Unknown = 1,

        // Input validation / invalid params / out-of-range settings
        InvalidInput = 2,

        // Operation missing (index/name mismatch)
        OperationNotFound = 3,

        // Operation threw exception / failed to compute
        OperationFailed = 4,

        /// <summary>
        /// Generic check failure, used for results that fit none of the more specific codes below.
        /// </summary>
        ValidationFailed = 5,

        EnvelopeViolation = 6,
        ContinuityViolation = 7,

        MeshingFailed = 8,

        DependencyViolation = 9,

        UnexpectedException = 10
    }

    /// <summary>
    /// Separate from the error codes; Warn sets only this code and leaves Error at None.
    /// </summary>
    public enum RebuildWarningCode
    {
        None = 0,
        OptionalDependencyViolation = 1
    }
}
