/*
 * Workflow enums: the data types of columns, and the task fields a request can refer to.
 */
using System;

namespace Mobile4.PlatformWrappers
{
    public enum WorkflowColumnTypeEnum
    {
        Date,
        DateTime,
        Decimal,
        Int,
        Keywords,
        Memo,
        String
    }

    public enum WorkflowRequestTaskField
    {
        Document,
        Subject,
        Started,
        AssignedBy
    }
}
