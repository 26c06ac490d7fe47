/*
 * Describes a named, paged result list: items by index, loaded results, paging through
 * FetchNextChunkAsync, sort order and direction for each field, and presentation type.
 */
using DocuWare.Platform.ServerClient;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile4.PlatformWrappers
{
    public interface IResultList
    {
        string Name { get; }

        DocumentWrapper this[int index] { get; }
        int Count { get; }
        List<ResultItem> Results { get; }
        int ResultsCount { get; }
        /// <summary>
        /// Call FetchNextChunkAsync while HasMoreResults is true to load further results.
        /// </summary>
        bool HasMoreResults { get; }
        Task FetchNextChunkAsync(CancellationToken token);

        //Result list sort order
        IList<SortOrderWrapper> ResultListSortOrder { get; }
        SortDirection SortDirectionForField(string field);
        Task UpdateSortDirectionForFieldAsync(string fieldId, SortDirection direction, CancellationToken token);

        //Result list presentation type
        int PresentationType { get; } //PresentationType
        /// <summary>
        /// PresentationType returns an int while this method takes the enum, whose values are
        /// Fields 0, Table 1 and Thumbnails 2; unlike the other async members, it takes no
        /// CancellationToken.
        /// </summary>
        Task UpdatePresentationTypeAsync(DialogPresentationTypeEnum presentationType);

        List<Tuple<string, string>> SortFields { get; }

        bool IsValid { get; }

    }
}
