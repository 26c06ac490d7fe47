namespace Mobile4.ErrorHandling
{
    /// <summary>
    /// The positive values match server error codes for removed objects.
    /// </summary>
    public enum ObjectGoneExceptionCode
    {
        Missing_Document = 2001,
        Missing_Dialog = 1005,
        Missing_FileCabinet = 1002,
        Missing_Field = 1003,
        Missing_Stamp = 1013,
        Missing_FileCabinetQuery = 1004,
        Missing_IntellixDialog = 1014,
        Missing_InvalidSearchQuery = 1015,
        Missing_Section = 2002,
        Missing_Page = 2003,
        Missing_NoRightToDisplay = 2004,
        // we need those decision and workflow
        // error code cause they are not returned
        // from server directly. so whenever we 
        // receive 'gone exceptions' we need to set
        // a status so the loader knows which component caused it
        // and can do the corresponding action to remove it
        Missing_Decision = -1,
        /// <summary>
        /// The negative members have distinct values, so a value shows whether a decision,
        /// workflow or task was missing.
        /// </summary>
        Missing_Workflow = -2,
        Missing_Workflow_Task = -3
    }
}
