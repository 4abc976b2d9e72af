namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// The answer of the confirmation dialog (ConfirmationDialogViewModel.Result).
    /// </summary>
    public enum ConfirmationDialogResult
    {
        /// <summary>
        /// Yes is 0, so it is also the value of a Result that was never set.
        /// </summary>
        Yes,
        No,
        Cancel
    }
}
