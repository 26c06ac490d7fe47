namespace Mobile4.ErrorHandling
{
    /// <summary>
    /// Server error codes (the InternalCode of a 404 answer) that tell a screen which of its
    /// dialogs or file cabinets is gone. 1002 is the file cabinet code of ObjectGoneExceptionCode
    /// (the dashboard refreshes on it), 1005 its dialog code, and 1006 the removed store dialog
    /// that makes the viewer reload its store dialogs; the other numbers are chosen here, and the
    /// server replacement answers with them.
    /// </summary>
    public enum ErrorCode
    {
        FileCabinetHiddenError = 1002,
        SearchDialogRemoved = 1005,
        StoreDialogRemoved = 1006,
        InfoDialogRemoved = 1007,
        WorkflowStepDialogRemoved = 1008,
        StampDialogDeleted = 1009,
        DecisionDialogRemoved = 1010,
        WorkflowHiddenDialogError = 1011,
        StoreModel = 1012
    }
}
