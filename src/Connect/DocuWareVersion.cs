namespace Mobile4.Connect
{
    /// <summary>
    /// Server versions in the form of Connector.DocuWareVersion (major * 100 + minor).
    /// </summary>
    public static class DocuWareVersion
    {
        public const int DW_700 = 700;
    }
}
