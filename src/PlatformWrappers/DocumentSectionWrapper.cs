/*
 * Stores a document section as a Realm object that mirrors a platform Section. Init and Update
 * copy page counts and signature permissions from the platform object, and Remove deletes the
 * section together with its pages. Platform objects are kept in the Connector cache under a key
 * made of the file cabinet id, an underscore and the section id; the file cabinet id comes from
 * the owning DocumentWrapper. FetchDocumentPageChunkAsync adds the next block of up to
 * Page_Chunk_Size pages to Pages inside a Realm write, while RestorePagesBlockAsync only refreshes
 * the cached platform pages of one block and then raises OnPagesBlockLoaded.
 */
using Mobile4.Connect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using Realms;
using Mobile4.ErrorHandling;
using DocuWare.Services.Http;

namespace Mobile4.PlatformWrappers
{
	[Preserve(AllMembers = true)]
	public class DocumentSectionWrapper : RealmObject, Wrappable
	{
		/// <summary>
		/// Number of pages asked for per request. A block index times this gives the block's first
		/// page, and a reply shorter than this clears HaveMorePages.
		/// </summary>
		public const int Page_Chunk_Size = 50;

		public static readonly string Platform_ClassName = "Section";

		/// <summary>
		/// Raised at the end of RestorePagesBlockAsync, whether or not the server returned any
		/// pages.
		/// </summary>
		public event EventHandler OnPagesBlockLoaded;

		public string Id { get; set; }

		public int PageCount { get; set; }

		public bool HaveMorePages { get; set; }

		public bool AllowAnnotations { get; set; }

		public bool AllowStamps { get; set; }

		public bool AllowSignatureStamps { get; set; }

		/// <summary>
		/// Getter-only Realm list, so pages are added to it only inside a write transaction, as
		/// FetchDocumentPageChunkAsync does.
		/// </summary>
		public IList<DocumentPageWrapper> Pages { get; }

		#region Wrappable implementations

		void Wrappable.Init(object platformObj)
		{
			if (platformObj is Section)
			{
				Section s = platformObj as Section;
				Id = s.Id;

				PageCount = s.PageCount;
				HaveMorePages = s.HaveMorePages;

				// All three flags are reset before the scan, so a permission absent from
				// SignatureStatus ends up false; each listed status turns on one flag and other
				// values are ignored.
				AllowAnnotations = false;
				AllowStamps = false;
				AllowSignatureStamps = false;
				var sigStatus = s.SignatureStatus;
				if (sigStatus != null && sigStatus.Count > 0)
				{
					foreach (var status in sigStatus)
					{
						switch (status)
						{
							case SignatureStatus.Annotation: AllowAnnotations = true; break;
							case SignatureStatus.Stamp: AllowStamps = true; break;
							case SignatureStatus.Signature: AllowSignatureStamps = true; break;
						}
					}
				}
			}
			else
			{
				throw new ArgumentException($"Called WrappableFactory.Create<DocumentSectionWrapper> with an argument that is not a Section.");
			}
		}

		/// <summary>
		/// Refreshes counts and permissions the same way as Init but leaves the existing Id
		/// unchanged.
		/// </summary>
		void Wrappable.Update(object platformObj)
		{
			if (platformObj is Section)
			{
				Section s = platformObj as Section;

				PageCount = s.PageCount;
				HaveMorePages = s.HaveMorePages;

				AllowAnnotations = false;
				AllowStamps = false;
				AllowSignatureStamps = false;
				var sigStatus = s.SignatureStatus;
				if (sigStatus != null && sigStatus.Count > 0)
				{
					foreach (var status in sigStatus)
					{
						switch (status)
						{
							case SignatureStatus.Annotation: AllowAnnotations = true; break;
							case SignatureStatus.Stamp: AllowStamps = true; break;
							case SignatureStatus.Signature: AllowSignatureStamps = true; break;
						}
					}
				}
			}
			else
			{
				throw new ArgumentException($"Called DocumentSectionWrapper.Update with an argument that is not a Section");
			}
		}

		async Task Wrappable.UpdatePlatformPropertiesAsync(CancellationToken token)
		{
			Connector conn = Connector.Instance;
			if (!conn.IsLoggedIn)
			{
				throw new DisconnectedException("Called DocumentSectionWrapper.UpdatePlatformPropertiesAsync while not logged in.");
			}
			// Throws InvalidOperationException if no stored document holds this section.
			string fileCabinetId = GetFileCabinetId();
			string fileCabinetDocumentSectionId = fileCabinetId + "_" + Id;
			Section platformSection = conn.GetCachedObject(fileCabinetDocumentSectionId, Platform_ClassName) as Section;
			if (platformSection == null)
			{
				throw new InconsistentObjectStateException("Called DocumentSectionWrapper.UpdatePlatformPropertiesAsync while Section is not cached.");
			}

			// Reloads the section through its self relation, then replaces the cache entry under
			// the same key.
			var result = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformSection.GetSectionFromSelfRelationAsync(t), token);

			platformSection = result.Content;
			conn.ClearFromCache(DocumentSectionWrapper.Platform_ClassName, fileCabinetDocumentSectionId);
			conn.CacheObject(platformSection, fileCabinetDocumentSectionId);
		}

		void Wrappable.Remove()
		{
			if (Pages != null && Pages.Count > 0)
			{
				// Loops over a copy because Pages is cleared before each page object is removed.
				var allPages = Pages.ToList();
				Pages.Clear();
				foreach (var page in allPages)
				{
					(page as Wrappable).Remove();
				}
			}
			// The section itself is removed last, after its pages; Realm.Remove needs a write
			// transaction that the caller must already have open.
			this.Realm.Remove(this);
		}

		#endregion

		public async Task FetchDocumentPageChunkAsync(CancellationToken token)
		{
			Connector conn = Connector.Instance;
			if (!conn.IsLoggedIn)
			{
				throw new DisconnectedException("Called DocumentSectionWrapper.FetchDocumentPageChunkAsync while not logged in.");
			}
			// The number of pages stored locally is the first page of the next block; for example,
			// with 100 local pages and PageCount 120, the request starts at page 100.
			int localPageCount = Pages.Count;

			int pageRemainder = PageCount - localPageCount;

			// Fetches while the known count exceeds the local pages or the server has reported
			// more pages.
			if (pageRemainder > 0 || HaveMorePages == true)
			{
				// fetching page chunk
				Pages pagesBlock = null;
				string fileCabinetId = GetFileCabinetId();
				string fileCabinetDocumentSectionId = fileCabinetId + "_" + Id;
				var platformSection = conn.GetCachedObject(fileCabinetDocumentSectionId, Platform_ClassName) as Section;
				// Without a cached Section the block is requested by ids through the service
				// connection; otherwise the cached Section posts a PagesBlockQuery.
				if (platformSection == null)
				{
					var sectionId = Id;
					var pagesCount = Pages.Count;
					var result = await PlatformTaskQueue.Instance.QueueTaskAsync(t => conn.ServiceConnection.GetFromPagesBlockForPagesAsync(sectionId, fileCabinetId, pagesCount, Page_Chunk_Size), token);
					pagesBlock = result.Content;
				}
				else
				{
					var query = new PagesBlockQuery()
					{
						PageCount = Page_Chunk_Size,
						FirstPage = Pages.Count
					};
					var result = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformSection.PostToPagesBlockRelationForPagesAsync(t, query), token);
					pagesBlock = result.Content;
				}
				if (pagesBlock != null && pagesBlock.Page != null)
				{
					// The Realm work runs on the realm handed in by DB.Instance.PerformAsync, so
					// this object is passed as a thread-safe reference and resolved there.
					var sectionReference = ThreadSafeReference.Create(this);
					await DB.Instance.PerformAsync(realm =>
					{
						var updatedSection = realm.ResolveReference(sectionReference);
						using (var t = realm.BeginWrite())
						{
							foreach (var platformPage in pagesBlock.Page)
							{
								var newPage = WrappableFactory.Create<DocumentPageWrapper>(realm, platformPage);
								updatedSection.Pages.Add(newPage);
								// Each page is also cached under the section key plus its page
								// number, which is the key RestorePagesBlockAsync refreshes.
								conn.CacheObject(platformPage, $"{fileCabinetDocumentSectionId}_{platformPage.PageNum}");
							}
							// Keeps PageCount from falling below the number of stored pages.
							if (updatedSection.Pages.Count > updatedSection.PageCount)
							{
								updatedSection.PageCount = updatedSection.Pages.Count;
							}

							// HaveMorePages stays true only if the block was full; for example, 37
							// pages out of 50 turns it off, and it is never turned back on here.
							updatedSection.HaveMorePages &= pagesBlock.Page.Count == Page_Chunk_Size;
							t.Commit();
						}
					});
					// Cancellation is checked only after the commit, so a cancelled call still
					// keeps the block it stored.
					token.ThrowIfCancellationRequested();
				}
			}
		}

		public async Task RestorePagesBlockAsync(int blockIndex, CancellationToken token)
		{
			Connector conn = Connector.Instance;
			if (!conn.IsLoggedIn)
			{
				throw new DisconnectedException("Called DocumentSectionWrapper.RestorePagesBlock while not logged in.");
			}

			string fileCabinetId = GetFileCabinetId();
			string fileCabinetDocumentSectionId = fileCabinetId + "_" + Id;

			// First page of the requested block; for example, blockIndex 3 gives page 150.
			int from = Page_Chunk_Size * blockIndex;
			var sectionId = Id;
			var result = await PlatformTaskQueue.Instance.QueueTaskAsync(t => conn.ServiceConnection.GetFromPagesBlockForPagesAsync(sectionId, fileCabinetId, from, Page_Chunk_Size), token);
			var pagesBlock = result.Content;

			if (pagesBlock != null && pagesBlock.Page != null)
			{
				foreach (var page in pagesBlock.Page)
				{
					// Only the cache is refreshed here; Pages and the Realm are left unchanged.
					conn.ClearFromCache(DocumentPageWrapper.Platform_ClassName, $"{fileCabinetDocumentSectionId}_{page.PageNum}");
					conn.CacheObject(page, $"{fileCabinetDocumentSectionId}_{page.PageNum}");
				}
			}

			OnPagesBlockLoaded?.Invoke(this, EventArgs.Empty);
		}

		#region Helpers

		internal string GetFileCabinetId()
		{
			// get the document we belong to (any other way seems to fail)
			var doc = Realm.All<DocumentWrapper>().ToList().FirstOrDefault(d => d.IsValid && d.Sections != null && d.Sections.Count > 0 && d.Sections.FirstOrDefault(s => s.Equals(this)) != null);
			if (doc == null)
			{
				throw new InvalidOperationException("This section does not belong to any document.");
			}
			return doc.GetFileCabinetId();
		}

		#endregion
	}
}
