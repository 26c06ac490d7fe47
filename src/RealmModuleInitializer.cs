/*
 * Registers 32 wrapper classes with Realm's default schema so Realm can treat them as stored
 * object types. Initialize hands them over in a single array.
 */
using System.Runtime.CompilerServices;
// ReSharper disable All

class RealmModuleInitializer
{
    /// <summary>
    /// Static and parameterless, so startup code can call it without an instance; it does nothing
    /// beyond passing the type list to Realm.
    /// </summary>
    public static void Initialize()
    {
        // Each name starts with global:: so it resolves from the root namespace and a same-named
        // nested type or namespace cannot capture it; RealmAccount is registered alongside the
        // Wrapper classes.
        global::Realms.Schema.RealmSchema.AddDefaultTypes(new [] { typeof(global::Mobile4.PlatformWrappers.TaskFormFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DecisionMultiSelectFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DecisionStampSettingsWrapper), typeof(global::Mobile4.PlatformWrappers.DecisionWrapper), typeof(global::Mobile4.PlatformWrappers.DialogWrapper), typeof(global::Mobile4.PlatformWrappers.DialogFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DialogTextFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DialogDateFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DialogNumericFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DialogKeywordFieldWrapper), typeof(global::Mobile4.PlatformWrappers.KeywordWrapper), typeof(global::Mobile4.PlatformWrappers.DialogMemoFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DialogDateTimeFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DocumentIndexFieldValueWrapper), typeof(global::Mobile4.PlatformWrappers.DocumentIndexFieldWrapper), typeof(global::Mobile4.PlatformWrappers.DocumentPageWrapper), typeof(global::Mobile4.PlatformWrappers.DocumentSectionWrapper), typeof(global::Mobile4.PlatformWrappers.DocumentsQueryResultWrapper), typeof(global::Mobile4.PlatformWrappers.DocumentWrapper), typeof(global::Mobile4.PlatformWrappers.StampFormFieldWrapper), typeof(global::Mobile4.PlatformWrappers.StampWrapper), typeof(global::Mobile4.PlatformWrappers.SortOrderWrapper), typeof(global::Mobile4.PlatformWrappers.WorkflowColumnsDefinitionWrapper), typeof(global::Mobile4.PlatformWrappers.WorkflowColumnValueWrapper), typeof(global::Mobile4.PlatformWrappers.WorkflowColumnDefinitionWrapper), typeof(global::Mobile4.PlatformWrappers.WorkflowRequestTaskWrapper), typeof(global::Mobile4.PlatformWrappers.WorkflowTaskWrapper), typeof(global::Mobile4.PlatformWrappers.WorkflowWorkflowTaskWrapper), typeof(global::Mobile4.PlatformWrappers.WorkflowWrapper), typeof(global::Mobile4.PlatformWrappers.RealmAccount), typeof(global::Mobile4.PlatformWrappers.FileCabinetWrapper), typeof(global::Mobile4.PlatformWrappers.OrganizationWrapper) });
    }
}

/// <summary>
/// Holds two internal const strings with four-part version values, one named FodyVersion and one
/// Realm; as constants they are copied into any code that reads them.
/// </summary>
internal class ProcessedByFody
{
   internal const string FodyVersion = "6.0.5.0";
   internal const string Realm = "4.2.0.0";
}
