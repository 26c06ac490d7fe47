/*
 * Describes one dialog field: its name and label, its type, its state flags, one wrapper property
 * for each value kind, decision and stamp extras, and suggestions. Clone returns a copy of the
 * field, and GetSelectListEntriesAsync fetches select list entries of a type the caller chooses.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Text is first, so an unset DialogFieldTypeEnum value reads as Text, not Unknown.
    /// </summary>
    public enum DialogFieldTypeEnum
    {
        Text,
        Numeric,
        Memo,
        Date,
        Keyword,
        Decimal,
        DateTime,
        Table,
        Link,
        Description,
        Password,
        Integer,
        User,
        Role,
        SubstitutionRule,
        Group,
        Unknown
    }

    public interface IDialogField
    {
        string Name { get; set; }
        string Label { get; set; }

        DialogFieldTypeEnum FieldType { get; }

        bool HasSelectList { get; set; }

        string SequenceId { get; set; }

        bool Locked { get; set; }

        bool ReadOnly { get; set; }

        bool NotEmpty { get; set; }

        bool Visible { get; set; }

        /// <summary>
        /// Each value kind has its own wrapper property, and nothing in the interface ties the one
        /// holding data to FieldType.
        /// </summary>
        DialogTextFieldWrapper TextField { get; set; }

        DialogNumericFieldWrapper NumericField { get; set; }

        DialogMemoFieldWrapper MemoField { get; set; }

        DialogDateFieldWrapper DateField { get; set; }

        DialogDateTimeFieldWrapper DateTimeField { get; set; }

        DialogKeywordFieldWrapper KeywordField { get; set; }

        IDialogField Clone();

        /// <summary>
        /// The caller picks T, and the token allows the fetch to be canceled.
        /// </summary>
        Task<List<T>> GetSelectListEntriesAsync<T>(SelectListExpression expression, CancellationToken token);

        //Decision field
        bool IsMultiSelect { get; set; }
        DecisionMultiSelectFieldWrapper DecisionMultiSelectField { get; set; }

        //Stamp field
        int Confidence { get; set; }

        //Index fields based on suggestions
        IList<DocumentIndexFieldValueWrapper> Suggestions { get; }
    }
}
