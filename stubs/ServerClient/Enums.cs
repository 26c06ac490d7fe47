// Stands in for the enumerations of the server client library. Values are aligned with the app's own
// enums where the app casts between them (dialog types, field types, sort direction, stamp types).
namespace DocuWare.Platform.ServerClient
{
    /// <summary>
    /// Enumerations stand in for the library's value sets. Several names share one value: External
    /// and DWSELLIST_EXTERNAL, the ItemChoiceType aliases, NotRead and NotVerified, and String and
    /// Text. Equality tests cannot tell such aliases apart, and converting one of those values back
    /// to a name may give either alias.
    /// </summary>
    public enum DialogTypes
    {
        Search = 1,
        Store = 2,
        ResultList = 3,
        ResultTree = 4,
        InfoDialog = 5,
        TaskList = 6,
        Extended = 20
    }

    public enum DWFieldType
    {
        Text = 0,
        Numeric = 1,
        Memo = 2,
        Date = 3,
        Keyword = 4,
        Decimal = 5,
        DateTime = 6,
        Table = 7,
        Group = 98,
        Unknown = 99
    }

    public enum DynamicValueType
    {
        None = 0,
        DATE_CURRENT,
        DATETIME_CURRENT,
        AUTONUMBER
    }

    public enum SelectListType
    {
        Internal = 0,
        External = 1,
        DWSELLIST_EXTERNAL = External,
        DWSELLIST_BOTH = 2,
        List = 3,
        ListOnly = 4,
        MDB = 5,
        Strict = 6
    }

    public enum SortDirection
    {
        Default = 0,
        Asc = 1,
        Desc = 2
    }

    public enum ItemChoiceType
    {
        String = 0,
        StringValue = String,
        Int = 1,
        IntValue = Int,
        Decimal = 2,
        DecimalValue = Decimal,
        Date = 3,
        DateValue = Date,
        DateTime = 4,
        DateTimeValue = DateTime,
        Keywords = 5,
        Keyword = Keywords,
        KeywordValue = Keywords,
        Memo = 6,
        TableValue = 7
    }

    public enum ItemChoiceType1
    {
        String = 0,
        Int = 1,
        Decimal = 2,
        Date = 3,
        DateTime = 4
    }

    public enum IntellixTrust
    {
        None = 0,
        InProgress = 1,
        Failed = 2,
        Success = 3,
        UserCanceled = 4
    }

    public enum IntellixFieldTrust
    {
        NotRead = 0,
        NotVerified = 0,
        RejectedValue = 1,
        ManuallyEntered = 2,
        ValueToCheck = 3,
        Valid = 4,
        Red = 5,
        Yellow = 6,
        Green = 7
    }

    public enum SignatureStatus
    {
        Annotation = 0,
        Stamp = 1,
        Signature = 2
    }

    public enum StampType
    {
        Text = 0,
        Bitmap = 1,
        VectorString = 2
    }

    public enum StampSignatureType
    {
        None = 0,
        Signature = 1,
        test = 2
    }

    public enum ColumnTypeEnum
    {
        Text = 0,
        DateTime = 1
    }

    public enum ColumnValueTypeEnum
    {
        Text = 0,
        String = Text,
        Number = 1,
        DecimalNumber = Number,
        Date = 2,
        DateTime = 3
    }

    /// <summary>Booked licence types. 2 is the self-registered user's licence.</summary>
    public enum DWProductTypes
    {
        None = 0,
        Professional = 1,
        BasicService = 2,
        Live_Mobile = 3
    }

    public enum FileDownloadType
    {
        Auto = 0,
        PDF = 1
    }

    public enum DialogExpressionOperation
    {
        And = 0,
        Or = 1
    }

    public enum FormTypeEnum
    {
        Text = 0,
        Numeric = 1,
        Decimal = 2,
        Date = 3,
        DateTime = 4,
        Keyword = 5,
        Memo = 6,
        File = 7,
        Image = 8,
        User = 9,
        Role = 10,
        SubstitutionRule = 11
    }

    public enum Right
    {
        ModifyIndex = 8,
        ShowDocument = 9,
        DeleteDocument = 12,
        StampsInFileCabinet = 21
    }

    public enum ActivityType
    {
        Task = 0,
        GeneralTask = 1
    }
}
