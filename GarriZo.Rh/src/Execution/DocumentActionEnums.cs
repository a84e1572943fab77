namespace GarriZo.Execution
{
    public enum DocumentActionUiState
    {
        /// <summary>
        /// Coalesced and RejectedDuplicate are outcomes of the duplicate policy below, not failures
        /// of the action body.
        /// </summary>
        Queued, Running, Coalesced, RejectedDuplicate, Canceled, Completed, Failed
    }

    public enum DocumentActionKind
    {
        /// <summary>
        /// Kinds are ordered by how much they touch the document; UiOnly changes no model state.
        /// </summary>
        UiOnly,
        Mutation,
        MutationWithCompute
    }

    /// <summary>
    /// How to deal with duplicate requests (e.g., user mashing a slider).
    /// </summary>
    public enum DocumentActionDuplicatePolicy
    {
        Allow,
        RejectIfQueuedOrRunning,
        CoalesceLatest,
        CancelRunningAndReplace
    }

    public enum FailurePolicy
    {
        DevLike,
        ReleaseLike,
        ExceptionPassthrough
    }

    public enum ActionCallSource { EtoUI, Test, Other }
}
