/*
 * Copies a server index field or suggestion field into a Realm object, with its name, label,
 * read-only flag, type, confidence and values. Init picks a path by the runtime type of its
 * argument and throws on any other type. Each value becomes a DocumentIndexFieldValueWrapper that
 * is added to this object's Realm and linked in Values. Init and Remove use this object's Realm,
 * so it must already be managed. Update always throws, so changes mean removing the wrapper and
 * inserting a new one.
 */
using Android.Provider;
using DocuWare.Platform.ServerClient;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile4.PlatformWrappers
{
	[Realms.Preserve(AllMembers = true)]
	public class DocumentIndexFieldWrapper : RealmObject, Wrappable
	{
		public static readonly string Platform_ClassName = "DocumentIndexField";

		void Wrappable.Init(object platformObj)
		{
			if (platformObj is DocuWare.Platform.ServerClient.DocumentIndexField)
			{
				var indexField = platformObj as DocuWare.Platform.ServerClient.DocumentIndexField;

				Name = indexField.FieldName;
				Label = indexField.FieldLabel;
				ReadOnly = indexField.ReadOnly;
				Type = (int)indexField.ItemElementName;

				// A null field adds nothing, so Values stays empty.
				if (!indexField.IsNull)
				{
					AssignValue(indexField);
				}
			}
			else if (platformObj is DocuWare.Platform.ServerClient.SuggestionField)
			{
				var suggestionField = platformObj as DocuWare.Platform.ServerClient.SuggestionField;

				Name = suggestionField.DBName;
				Label = suggestionField.Name;
				Confidence = (int)suggestionField.Confidence;

				if (suggestionField.Value != null && suggestionField.Value.Count > 0)
				{
					// Type comes from the first value whose Item is not null; values with a null
					// Item still get an empty wrapper. For values [null, Date], Type is Date and
					// two wrappers are added.
					int? type = null;

					foreach (var value in suggestionField.Value)
					{
						if (value.Item != null)
						{
							if (type == null)
							{
								type = (int)value.ItemElementName;
							}
						}

						AssignValue(value);
					}

					// If every Item is null, Type falls back to String; if Value is null or empty,
					// Type is not set here.
					Type = type.HasValue ? type.Value : (int)ItemChoiceType.String;
				}
			}
			else
			{
				throw new ArgumentException($"Called WrappableFactory.Create<DocumentIndexFieldWrapper> with an argument that is not a DocumentIndexField.");
			}
		}

		void Wrappable.Update(object platformObj)
		{
			throw new NotImplementedException($"DocumentIndexFieldWrappers cannot be updated, only removed and inserted");
		}

		private void AssignValue(DocuWare.Platform.ServerClient.DocumentIndexFieldValueBase documentIndexField)
		{
			if (documentIndexField != null)
			{
				var indexFieldValue = new DocumentIndexFieldValueWrapper();

				if (documentIndexField.Item != null)
				{
					switch (documentIndexField.ItemElementName)
					{
						case ItemChoiceType.Memo:
						case ItemChoiceType.String:
							indexFieldValue.String = (string)documentIndexField.Item;
							break;
						case ItemChoiceType.Decimal:
						case ItemChoiceType.Int:
							// Convert.ChangeType turns a boxed int or decimal into a double, so
							// decimal 12.5 becomes 12.5.
							indexFieldValue.Numeric = (double)Convert.ChangeType(documentIndexField.Item, typeof(double));
							break;
						case ItemChoiceType.Date:
						case ItemChoiceType.DateTime:
							// Item must box a DateTime, or the cast throws.
							indexFieldValue.DateTime = (System.DateTimeOffset)(System.DateTime)documentIndexField.Item;
							break;
						case ItemChoiceType.Keywords:
							var keywords = (DocumentIndexFieldKeywords)documentIndexField.Item;

							if (keywords.Keyword != null)
							foreach (var keyword in keywords.Keyword)
							{
								var keywordWrapper = new KeywordWrapper()
								{
									Keyword = keyword
								};
								// Each keyword wrapper is added to the realm before it is linked
								// to the value.
								Realm.Add(keywordWrapper);
								indexFieldValue.Keywords.Add(keywordWrapper);
							}

							break;
					}
				}

				// The value wrapper is still stored when Item is null or its type is not handled,
				// with none of its fields set.
				Realm.Add(indexFieldValue);
				Values.Add(indexFieldValue);
			}
		}

		Task Wrappable.UpdatePlatformPropertiesAsync(CancellationToken token)
		{
			Connector connector = Connector.Instance;
			if (!connector.IsLoggedIn)
			{
				throw new DisconnectedException("Called DialogFieldWrapper.UpdatePlatformPropertiesAsync while not logged in.");
			}

			// The login check is the only work done; no properties are fetched.
			return Task.CompletedTask;
		}

		void Wrappable.Remove()
		{
			if (Values != null && Values.Count > 0)
			{
				// Values is copied and cleared first, so each value is deleted only after this
				// object no longer links to it.
				var values = Values.ToList();
				Values.Clear();

				foreach (var value in values)
				{
					value.Remove();
				}
			}

			Realm.Remove(this);
		}

		public string Id { get; set; }

		/// <summary>
		/// Name and Id share one stored value.
		/// </summary>
		public string Name { get => Id; set => Id = value; }

		public string Label { get; set; }

		public bool ReadOnly { get; set; }

		public int Type { get; set; }

		/// <summary>
		/// Values has no setter; the Realm object supplies the list.
		/// </summary>
		public IList<DocumentIndexFieldValueWrapper> Values { get; }

		public int Confidence { get; set; }
    }
}
