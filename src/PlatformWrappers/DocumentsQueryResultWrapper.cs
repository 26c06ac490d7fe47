/*
 * Stores one paged document search result as a Realm object and extends it on demand. Init and
 * Update copy the title, the total count and the has-more flag from a platform
 * DocumentsQueryResult, and reset Id to the current time in Unix milliseconds. FetchNextChunkAsync
 * gets the next page in one of two ways: through the cached platform result's next relation, or,
 * when nothing is cached, by having the owning file cabinet or dialog run the search again. It
 * then writes the page in a single Realm transaction through DB.Instance, which refreshes this
 * object, moves the connector cache entry to the new Id and appends the documents through
 * AddItems. Each platform call requires a logged-in Connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using DocuWare.Platform.ServerClient;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Realms;

namespace Mobile4.PlatformWrappers
{
	[Preserve( AllMembers = true )]
	public class DocumentsQueryResultWrapper : RealmObject, Wrappable
	{
		/// <summary>
		/// Page length for the cabinet listing and Count for dialog queries; the page number in
		/// FetchNextChunkAsync is Items.Count divided by this value.
		/// </summary>
		public const int Result_Chunk_Size = 50;
		/// <summary>
		/// Class name used as the cache category for this wrapper's platform object in the
		/// Connector cache.
		/// </summary>
		public static readonly string Platform_ClassName = "DocumentsQueryResult";

		/// <summary>
		/// Also the Connector cache key for the platform result; Init and Update regenerate it from
		/// Timestamp, so it changes on every refresh.
		/// </summary>
		public string Id { get; set; }
		/// <summary>
		/// Reads Count.Value and Count.HasMore from the platform result, then derives Id from the
		/// timestamp just set.
		/// </summary>
		void Wrappable.Init( object platformObj )
		{
			if( platformObj is DocumentsQueryResult )
			{
				var res = platformObj as DocumentsQueryResult;
				this.Title = res.Title;
				this.Timestamp = DateTime.Now;
				this.Count = res.Count.Value;
				this.HasMore = res.Count.HasMore;
				this.Id = Timestamp.ToUnixTimeMilliseconds().ToString();
			}
			else
				throw new ArgumentException( "Called WrappableFactory.Create<DocumentsQueryResultWrapper> with an argument that is not a DocumentsQueryResult." );
		}
		/// <summary>
		/// Same copy as Init, so each update gives the object a fresh Id and leaves any cache entry
		/// under the old Id stale unless it is cleared.
		/// </summary>
		void Wrappable.Update( object platformObj )
		{
			if( platformObj is DocumentsQueryResult )
			{
				var res = platformObj as DocumentsQueryResult;
				this.Title = res.Title;
				this.Timestamp = DateTime.Now;
				this.Count = res.Count.Value;
				this.HasMore = res.Count.HasMore;
				this.Id = Timestamp.ToUnixTimeMilliseconds().ToString();
			}
			else
				throw new ArgumentException( "Called DocumentsQueryResultWrapper.Update with an argument that is not a DocumentsQueryResult." );
		}
		/// <summary>
		/// Only checks the login state; nothing is fetched, and the returned task is already
		/// complete.
		/// </summary>
		Task Wrappable.UpdatePlatformPropertiesAsync( CancellationToken token )
		{
			var conn = Connector.Instance;
			if( !conn.IsLoggedIn )
				throw new DisconnectedException( "Called DocumentsQueryResultWrapper.UpdatePlatformPropertiesAsync while not logged in." );
			return Task.CompletedTask;
		}
		/// <summary>
		/// Realm only allows removal inside a write transaction on this object's Realm.
		/// </summary>
		public void Remove() => this.Realm.Remove( this );

		public String Title { get; set; }
		public DateTimeOffset Timestamp { get; set; }
		public int Count { get; set; }

		public bool HasMore { get; set; }

		/// <summary>
		/// Filled only through AddItems; its count is the start offset of the next page.
		/// </summary>
		public IList<DocumentWrapper> Items { get; }

		/// <summary>
		/// Does nothing when the cached result reports no more items, when a dialog is neither
		/// Search nor Extended, or when this object was deleted before the write.
		/// </summary>
		public async Task FetchNextChunkAsync( CancellationToken token )
		{
			var conn = Connector.Instance;
			if( !conn.IsLoggedIn )
				throw new DisconnectedException( "Called DocumentsQueryResultWrapper.FetchNextChunkAsync while not logged in." );
			// Captured before the write, because Update inside the transaction replaces Id, and
			// the old key is still needed to clear the stale cache entry.
			var documentsQueryResultId = this.Id;
			FileCabinetWrapper fileCabinet = null;
			DialogWrapper dialog = null;
			DocumentsQueryResult nextDocumentsQueryResult = null;
			// A cached platform result carries a "next" relation. Without one, the owning cabinet
			// or dialog has to run the search again, for the page starting at Items.Count.
			var documentsQueryResult = (DocumentsQueryResult)conn.GetCachedObject( documentsQueryResultId, DocumentsQueryResultWrapper.Platform_ClassName );
			if( documentsQueryResult is null )
			{
				// The query is materialized so the ownership predicate runs in memory; the owner
				// is the cabinet whose CachedDocuments is this object.
				fileCabinet = this.Realm.All<FileCabinetWrapper>().ToList().FirstOrDefault( fc => fc.IsValid && fc.CachedDocuments != null && fc.CachedDocuments.Equals( this ) );
				if( fileCabinet is null )
					dialog = this.Realm.All<DialogWrapper>().ToList().FirstOrDefault( d => d.IsValid && d.CachedDocuments != null && d.CachedDocuments.Equals( this ) );
				if( fileCabinet is null && dialog is null )
					throw new InvalidOperationException( "This DocumentsQueryResultWrapper does not belong to any file cabinet or dialog" );
				if( !( fileCabinet is null ) )
				{
					string fileCabinetId = fileCabinet.Id;
					// When the platform cabinet is not cached, it is restored and looked up again;
					// if it is still missing, the cabinet is treated as deleted on the server.
					if( !( conn.GetCachedObject( fileCabinetId, FileCabinetWrapper.Platform_ClassName ) is FileCabinet platformFileCabinet ) )
					{
						await fileCabinet.RestorePlatformObjectsAsync( token );
						platformFileCabinet = conn.GetCachedObject( fileCabinetId, FileCabinetWrapper.Platform_ClassName ) as FileCabinet;
						if( platformFileCabinet is null )
							throw new ObjectGoneException( ObjectGoneExceptionCode.Missing_FileCabinet, "Called DocumentsQueryResultWrapper.FetchNextChunkAsync corresponding to a file cabinet that has been deleted on the server." );
					}
					// The cabinet's documents are listed by page, so the page after the items already
					// stored is asked for. With 50 items held this is page 1, items 50 to 99.
					int page = this.Items.Count / Result_Chunk_Size;
					var ret = await PlatformTaskQueue.Instance.QueueTaskAsync( t => conn.ServiceConnection.GetFromDocumentsForDocumentsQueryResultAsync( platformFileCabinet.Id, null, page, Result_Chunk_Size, false ), token );
					nextDocumentsQueryResult = ret.Content;
				}
				else if( !( dialog is null ) )
				{
					string dialogId = dialog.Id;
					if( !( conn.GetCachedObject( dialogId, DialogWrapper.Dialog_Platform_ClassName ) is Dialog platformDialog ) )
					{
						await dialog.RestorePlatformObjectsAsync( token );
						platformDialog = conn.GetCachedObject( dialogId, DialogWrapper.Dialog_Platform_ClassName ) as Dialog;
						if( platformDialog is null )
							throw new ObjectGoneException( ObjectGoneExceptionCode.Missing_Dialog, "Called DocumentsQueryResultWrapper.FetchNextChunkAsync corresponding to a dialog that has been deleted on the server." );
					}
					// Only Search and Extended dialogs issue a query; for other types
					// nextDocumentsQueryResult stays null and nothing is written.
					DialogTypes type = (DialogTypes)dialog.Type;
					if( type == DialogTypes.Search || type == DialogTypes.Extended )
					{
						// Starts from the dialog's stored conditions, or an empty expression, and
						// pages from the current item count: with 73 items held, Start is 73 and
						// Count is 50.
						var query = ( platformDialog.Properties as DialogPropertiesTaskList )?.Conditions ?? new DialogExpression();
						query.Count = Result_Chunk_Size;
						query.Start = dialog.CachedDocuments.Items.Count;
						// Extended dialogs take their sort order from the assigned dialog; entries
						// without a field are skipped.
						var dialogWithSortOrder = type == DialogTypes.Extended ? dialog.AssignedDialog : dialog;
						var sortedFields = dialogWithSortOrder.SortOrder
							.Where( so => !( so.Field is null ) )
							.Select( so => SortedField.Create( so.Field, (SortDirection)so.SortDirection ) ).ToList();
						// An empty sort list is sent as null, not as an empty list.
						query.SortOrder = sortedFields.Any() ? sortedFields : null;
						if( type == DialogTypes.Extended )
						{
							// For Extended dialogs the condition list is replaced with one built
							// from the dialog's field values, combined with And.
							query.Operation = DialogExpressionOperation.And;
							query.Condition = new List<DialogExpressionCondition>();
							foreach( var ext in dialog.DialogFields )
							{
								var fieldType = (DialogFieldTypeEnum)ext.DialogFieldType;
								switch( fieldType )
								{
									// Empty text adds no condition; non-empty text is encoded for
									// search first.
									case DialogFieldTypeEnum.Text:
										if( !String.IsNullOrEmpty( ext.TextField.Text ) )
											query.Condition.Add( DialogExpressionCondition.Create( ext.Id, ext.TextField.Text.EncodeForSearch() ) );
										break;
									case DialogFieldTypeEnum.Numeric:
									case DialogFieldTypeEnum.Decimal:
										if( ext.NumericField.Value is null && ext.NumericField.Value2 is null )
											break;
										// Fixed-point format at the field's precision, in
										// invariant culture: with precision 2, a value of 3.5
										// becomes "3.50". Either bound may be null for an open
										// range; if both are null, no condition is added.
										string f1 = ext.NumericField.Value is null ? null : ext.NumericField.Value.Value.ToString( string.Format( "F{0:D}", ext.NumericField.Precision ), System.Globalization.CultureInfo.InvariantCulture );
										string f2 = ext.NumericField.Value2 is null ? null : ext.NumericField.Value2.Value.ToString( string.Format( "F{0:D}", ext.NumericField.Precision ), System.Globalization.CultureInfo.InvariantCulture );
										query.Condition.Add( DialogExpressionCondition.Create( ext.Id, f1, f2 ) );
										break;
									case DialogFieldTypeEnum.Memo:
										if( !String.IsNullOrEmpty( ext.MemoField.Memo ) )
											query.Condition.Add( DialogExpressionCondition.Create( ext.Id, ext.MemoField.Memo ) );
										break;
									case DialogFieldTypeEnum.Keyword:
										// Each keyword becomes its own condition on the same
										// field.
										if( ext.KeywordField.Keywords.Count > 0 )
										{
											foreach( var fk in ext.KeywordField.Keywords )
												query.Condition.Add( DialogExpressionCondition.Create( ext.Id, fk.Keyword.EncodeForSearch() ) );
										}
										break;
									case DialogFieldTypeEnum.Date:
										if( ext.DateField.Date is null && ext.DateField.Date2 is null )
											break;
										// Bounds are converted to local time and written in
										// round-trip ISO 8601 form; if both are null, no condition
										// is added.
										string f3 = ext.DateField.Date is null ? null : ext.DateField.Date.Value.ToLocalTime().ToString( "o" );
										string f4 = ext.DateField.Date2 is null ? null : ext.DateField.Date2.Value.ToLocalTime().ToString( "o" );
										query.Condition.Add( DialogExpressionCondition.Create( ext.Id, f3, f4 ) );
										break;
									case DialogFieldTypeEnum.DateTime:
										if( ext.DateTimeField.DateTime is null && ext.DateTimeField.DateTime2 is null )
											break;
										string f5 = ext.DateTimeField.DateTime is null ? null : ext.DateTimeField.DateTime.Value.ToLocalTime().ToString( "o" );
										string f6 = ext.DateTimeField.DateTime2 is null ? null : ext.DateTimeField.DateTime2.Value.ToLocalTime().ToString( "o" );
										query.Condition.Add( DialogExpressionCondition.Create( ext.Id, f5, f6 ) );
										break;
								}
							}
						}
						var ret = await PlatformTaskQueue.Instance.QueueTaskAsync( t => platformDialog.Query.PostToDialogExpressionRelationForDocumentsQueryResultAsync( t, query ), token );
						nextDocumentsQueryResult = ret.Content;
					}
				}
			}
			else if( this.HasMore || ( !( this.Items is null ) && this.Items.Count < this.Count ) )
			{
				var ret = await PlatformTaskQueue.Instance.QueueTaskAsync( t => documentsQueryResult.GetDocumentsQueryResultFromNextRelationAsync( t ), token );
				nextDocumentsQueryResult = ret.Content;
			}
			// IsValid is false if the object was deleted while awaiting the server; the fetched
			// page is then dropped.
			if( !( nextDocumentsQueryResult is null ) && this.IsValid ) // If we still parse this result
			{
				// PerformAsync hands over a different Realm instance, so live objects are passed
				// as thread-safe references and resolved there.
				var documentsQueryResultReference = ThreadSafeReference.Create( this );
				// The owner is looked up again, since the cached-result path skipped that lookup.
				if( fileCabinet is null )
					fileCabinet = this.Realm.All<FileCabinetWrapper>().ToList().FirstOrDefault( fc => fc.IsValid && fc.CachedDocuments != null && fc.CachedDocuments.Equals( this ) );
				if( fileCabinet is null && dialog is null )
					dialog = this.Realm.All<DialogWrapper>().ToList().FirstOrDefault( d => d.IsValid && d.CachedDocuments != null && d.CachedDocuments.Equals( this ) );
				if( fileCabinet is null && dialog is null )
					throw new InvalidOperationException( "This DocumentsQueryResultWrapper does not belong to any file cabinet or dialog" );
				if( !( fileCabinet is null ) )
				{
					var fileCabinetReference = ThreadSafeReference.Create( fileCabinet );
					// One transaction refreshes the fields (which gives a new Id), removes the old
					// cache key, caches the new platform result under the new Id and appends the
					// documents.
					await DB.Instance.PerformAsync( realm =>
					{
						var self = realm.ResolveReference( documentsQueryResultReference );
						var resolvedFileCabinet = realm.ResolveReference( fileCabinetReference );
						using( var transaction = realm.BeginWrite() )
						{
							( (Wrappable)self ).Update( nextDocumentsQueryResult );
							conn.ClearFromCache( Platform_ClassName, documentsQueryResultId );
							conn.CacheObject( nextDocumentsQueryResult, self.Id );
							self.AddItems( resolvedFileCabinet, nextDocumentsQueryResult.Items );
							transaction.Commit();
						}
					} );
					// Cancellation is checked only after the commit, so a cancelled token still
					// keeps the written page.
					token.ThrowIfCancellationRequested();
				}
				else
				{
					var dialogReference = ThreadSafeReference.Create( dialog );
					await DB.Instance.PerformAsync( realm =>
					{
						var self = realm.ResolveReference( documentsQueryResultReference );
						var resolvedDialog = realm.ResolveReference( dialogReference );
						using( var transaction = realm.BeginWrite() )
						{
							( (Wrappable)self ).Update( nextDocumentsQueryResult );
							conn.ClearFromCache( Platform_ClassName, documentsQueryResultId );
							conn.CacheObject( nextDocumentsQueryResult, self.Id );
							// Documents found through a dialog are stored in that dialog's file
							// cabinet.
							self.AddItems( resolvedDialog.FileCabinet, nextDocumentsQueryResult.Items );
							transaction.Commit();
						}
					} );
					token.ThrowIfCancellationRequested();
				}
			}
		}
		/// <summary>
		/// Must run inside a write transaction. An existing wrapper in the cabinet with a matching
		/// Id is reused and refreshed; otherwise a new one is created and added to the cabinet's
		/// Documents.
		/// </summary>
		internal void AddItems( FileCabinetWrapper fileCabinetWrapper, List<Document> documents )
		{
			foreach( var doc in documents )
			{
				var wrappedDoc = fileCabinetWrapper.Documents.FirstOrDefault( d => d.Id == doc.Id.ToString() );
				if( wrappedDoc is null )
				{
					wrappedDoc = WrappableFactory.Create<DocumentWrapper>( fileCabinetWrapper.Realm, doc );
					fileCabinetWrapper.Documents.Add( wrappedDoc );
				}
				else
				{
					( (Wrappable)wrappedDoc ).Update( doc );
					// A reused wrapper takes the new data and loses its stored thumbnail.
					wrappedDoc.Thumbnail = null;
				}
				// Each document is appended whether it was new or reused.
				this.Items.Add( wrappedDoc );
				// Each platform document is cached under the key cabinet Id, underscore, document
				// Id.
				Connector.Instance.CacheObject( doc, fileCabinetWrapper.Id + "_" + wrappedDoc.Id );
			}
		}
	}
}
