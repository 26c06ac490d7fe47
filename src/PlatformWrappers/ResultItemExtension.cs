/*
 * Builds display rows (ResultItem) for documents and workflow tasks. Each row holds
 * ResultItemIndexField entries with a label, a type and one string, number or date. For documents,
 * CreateFields follows the result list's fields when a list is given; otherwise it uses the
 * document's own fields, minus names starting with "DW" or "@". For workflow tasks, columns are
 * filled from the request task's properties or from the workflow task's column values. Every path
 * drops fields that IsEmpty reports as lacking a value for their type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocuWare.Platform.ServerClient;

namespace Mobile4.PlatformWrappers
{
	/// <summary>
	/// Only the member that matches Type (String, Numeric or DateTime) decides whether IsEmpty
	/// keeps the field.
	/// </summary>
	public class ResultItemIndexField
	{
		public string Name;
		public string Label;
		public DialogFieldTypeEnum Type;
		public string String;
		public double? Numeric;
		public int? Precision;
		public DateTimeOffset? DateTime;
		public IntellixFieldTrust Confidence;
	}

	public class ResultItem
	{
		public DocumentWrapper Document;
		public List<ResultItemIndexField> Fields;
		public bool Collapsed = true;
		public bool FieldsFetched;
	}

	public static class ResultItemExtension
	{
		public static List<ResultItemIndexField> CreateFields(this DocumentWrapper document, DialogWrapper resultList)
		{
			// A null resultList makes this chain null and switches to the fallback after ??; a
			// non-null list whose fields all come out empty yields an empty list instead.
			return resultList?.Fields.Select(field =>
			{
				var docField = document.Fields.FirstOrDefault(df => df.Name == field.Name);
				var suggestionField = document.Suggestions.FirstOrDefault(df => df.Name == field.Name);

				// The document value wins if it has one and the suggestion has none or a different
				// first value. Otherwise the suggestion wins: doc "A" with suggestion "A" picks
				// the suggestion, and an empty doc field also picks it.
				var selectedField = docField != null && docField.Values.Count > 0 && (suggestionField == null || suggestionField.Values.Count == 0 || !docField.Values[0].IsEqual(suggestionField.Values[0])) ?
				    docField : suggestionField;

				if (selectedField == null)
					return new ResultItemIndexField();

				return new ResultItemIndexField
				{
					Name = selectedField.Name,
					Label = field.Label,
					Type = field.FieldType,
					String = selectedField.Values.FirstOrDefault()?.String,
					Numeric = selectedField.Values.FirstOrDefault()?.Numeric,
					DateTime = selectedField.Values.FirstOrDefault()?.DateTime,
					Precision = field.NumericField?.Precision,
					Confidence = (IntellixFieldTrust)selectedField.Confidence,
				};
			})
			.Where(item => !item.IsEmpty())
			.ToList()
			?? document.Fields.Select(docField => new ResultItemIndexField
			{
				Name = docField.Name,
				Label = docField.Label,
				Type = ((ItemChoiceType)docField.Type).ToDialogFieldType(),
				String = docField.Values.FirstOrDefault()?.String,
				Numeric = docField.Values.FirstOrDefault()?.Numeric,
				DateTime = docField.Values.FirstOrDefault()?.DateTime,
				Precision = null,
				Confidence = (IntellixFieldTrust)docField.Confidence,
			})
			.Where(item => !item.IsEmpty()
				&& !item.Name.StartsWith("DW", StringComparison.InvariantCulture)
				&& !item.Name.StartsWith("@", StringComparison.InvariantCulture))
			.ToList();
		}

		public static ResultItem ResultItem(this DocumentWrapper document, DialogWrapper resultList)
		{
			return new ResultItem
			{
				Document = document,
				Fields = document.CreateFields(resultList),
			};
		}
		
		public static ResultItem ResultItem(this WorkflowTaskWrapper task, WorkflowColumnsDefinitionWrapper columns)
		{
			return new ResultItem
			{
				Document = task.Document,
				Fields = task.RequestTask != null ?
					columns?.Columns.Select(col => 
				        {
						var item = new ResultItemIndexField
						{
							Name = col.Id,
						    Label = col.Label,
						    Type = ((ColumnValueTypeEnum)col.ColumnValueType).ToDialogFieldType(),
						    Precision = col.LengthPrecision,
						};
						    
						// Only these four ids get a value. A value survives only if it lands in
						// the member IsEmpty checks for the column's mapped type; a date column
						// given a String is dropped.
						switch(col.Id)
						{
							case "WF_DOCUMENTNAME": 
								item.String = task.RequestTask.DocumentName;
								break;
							case "WF_ASSIGEDBY": 
								item.String = task.RequestTask.AssignedBy;
								break;
							case "WF_STARTED": 
								item.DateTime = task.RequestTask.Started;
								break;
							case "WF_TASKNAME": 
								item.String = task.RequestTask.Subject;
								break;
						}

						return item;
				    })
					.Where(item => !item.IsEmpty())
					.ToList() :
				    
				    columns?.Columns.Select(col =>
				    {
					    var val = task.WorkflowTask.ColumnValues.FirstOrDefault(v => v.Id == col.Id);
					    
					    if(val != null)
					    {
						    // TaskState is shown as localized text whatever the column type.
						    // Numeric 1 gives the overdue string and 2 the expire string. Anything
						    // else, including null via GetValueOrDefault, gives an empty string,
						    // which IsEmpty then removes.
						    if(col.Id.Equals("TaskState", StringComparison.InvariantCultureIgnoreCase))
						    {
							    var item = new ResultItemIndexField
						    	{
									Name = col.Id,
									Label = col.Label,
									Type = DialogFieldTypeEnum.Text,
								};
						    
							    switch((int)val.Numeric.GetValueOrDefault())
							    {
								    case 1: 
									    item.String = Droid.Localization.StringResources.overdue;
									    break;
								    case 2: 
									    item.String = Droid.Localization.StringResources.expire;
									    break;
								    default:
									    item.String = string.Empty;
									    break;
							    }
						    
							    return item;
						    }
						    
							    return new ResultItemIndexField
						    	{
									Name = col.Id,
							    	Label = col.Label,
							    	Type = ((ColumnValueTypeEnum)col.ColumnValueType).ToDialogFieldType(),
									String = val.String,
							    	Numeric = val.Numeric,
							    	DateTime = val.DateTime,
							    	Precision = col.LengthPrecision,
								};
					    }

					    // A column with no matching value is dropped by the filter below.
					    return new ResultItemIndexField();
				    })
				    .Where(item => !item.IsEmpty())
				    .ToList()
			};
		}
		
		/// <summary>
		/// Column types not listed become Integer, so IsEmpty judges them by Numeric.
		/// </summary>
		private static DialogFieldTypeEnum ToDialogFieldType(this ColumnValueTypeEnum valueType)
		{
			switch (valueType)
			{
				case ColumnValueTypeEnum.String:
					return DialogFieldTypeEnum.Text;
				
				case ColumnValueTypeEnum.DecimalNumber:
					return DialogFieldTypeEnum.Decimal;
				
				case ColumnValueTypeEnum.Date:
					return DialogFieldTypeEnum.Date;
				
				case ColumnValueTypeEnum.DateTime:
					return DialogFieldTypeEnum.DateTime;

				default:
					return DialogFieldTypeEnum.Integer;
			}
		}
		
		/// <summary>
		/// Item types not listed become Text, so IsEmpty judges them by String.
		/// </summary>
		private static DialogFieldTypeEnum ToDialogFieldType(this ItemChoiceType valueType)
		{
			switch (valueType)
			{
				case ItemChoiceType.Date:
					return DialogFieldTypeEnum.Date;
				
				case ItemChoiceType.DateTime:
					return DialogFieldTypeEnum.DateTime;
				
				case ItemChoiceType.Decimal:
					return DialogFieldTypeEnum.Decimal;
				
				case ItemChoiceType.Int:
					return DialogFieldTypeEnum.Integer;
				
				case ItemChoiceType.Keyword:
					return DialogFieldTypeEnum.Keyword;
				
				case ItemChoiceType.Memo:
					return DialogFieldTypeEnum.Memo;
				
				case ItemChoiceType.TableValue:
					return DialogFieldTypeEnum.Table;

				default:
					return DialogFieldTypeEnum.Text;
			}
		}
		
		/// <summary>
		/// A null Name always counts as empty. Keyword, Table and any other unlisted type also
		/// count as empty, so fallback keyword and table fields never reach the result.
		/// </summary>
		private static bool IsEmpty(this ResultItemIndexField field)
		{
			if(field.Name == null)
				return true;

			switch (field.Type)
			{
				case DialogFieldTypeEnum.Text:
				case DialogFieldTypeEnum.Memo:
					return string.IsNullOrEmpty(field.String);

				case DialogFieldTypeEnum.Numeric:
				case DialogFieldTypeEnum.Decimal:
				case DialogFieldTypeEnum.Integer:
					return field.Numeric == null;

				case DialogFieldTypeEnum.Date:
				case DialogFieldTypeEnum.DateTime:
					return field.DateTime == null;

				default:
					return true;
			}
		}
	}
}
