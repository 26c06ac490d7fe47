// Part of the in-process replacement of the document server: documents - search with conditions,
// sort order and paging, counts, select lists, single documents, index updates, locks, transfer,
// upload, downloads, sections and pages with their images, stamps and annotations.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http.Client;

namespace DocumentServer
{
    /// <summary>What the "next" relation of a result needs to run the same query further.</summary>
    internal class QueryState
    {
        public string CabinetId;
        public string Title;
        public List<DialogExpressionCondition> Conditions;
        public DialogExpressionOperation Operation;
        public List<SortedField> Sort;
        public int Start;
        public int Count;
        public bool IncludeSuggestions;
    }

    internal partial class Session
    {
        internal DocData Doc(CabinetData cabinet, int id)
        {
            return cabinet.Documents.FirstOrDefault(d => d.Id == id)
                ?? throw Errors.NotFound(Codes.DocumentNotFound, "The document " + id + " does not exist in " + cabinet.Name + ".");
        }

        // ---- search ----

        public DocumentsQueryResult Search(string dialogId, DialogExpression expression)
        {
            DialogData dialog = QueryDialog(dialogId);
            expression = expression ?? new DialogExpression();
            List<SortedField> sort = expression.SortOrder;
            if (sort == null || sort.Count == 0)
            {
                sort = dialog.SortOrder.Select(MakeSort).ToList();
            }
            List<DialogExpressionCondition> conditions = new List<DialogExpressionCondition>(expression.Condition ?? new List<DialogExpressionCondition>());
            conditions.AddRange(ParseCompleteCondition(expression.CompleteCondition));
            QueryState state = new QueryState
            {
                CabinetId = dialog.FileCabinetId,
                Title = dialog.DisplayName,
                Conditions = conditions,
                Operation = expression.Operation,
                Sort = sort,
                Start = Math.Max(0, expression.Start),
                Count = expression.Count > 0 ? expression.Count : 50
            };
            return RunQuery(state);
        }

        /// <summary>A free query from an integration link: terms "FIELD = value" joined by AND.</summary>
        private static IEnumerable<DialogExpressionCondition> ParseCompleteCondition(string complete)
        {
            if (string.IsNullOrWhiteSpace(complete))
            {
                yield break;
            }
            foreach (string term in System.Text.RegularExpressions.Regex.Split(complete, "\\s+AND\\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                int eq = term.IndexOf('=');
                if (eq > 0)
                {
                    string value = term.Substring(eq + 1).Trim().Trim('(', ')').Trim();
                    yield return DialogExpressionCondition.Create(term.Substring(0, eq).Trim().Trim('[', ']'), value.StartsWith("\"", StringComparison.Ordinal) ? value : "\"" + value.Trim('\'') + "\"");
                }
            }
        }

        private List<DocData> Select(CabinetData cabinet, QueryState state)
        {
            IEnumerable<DocData> hits = cabinet.Documents.Where(doc =>
            {
                if (state.Conditions.Count == 0)
                {
                    return true;
                }
                return state.Operation == DialogExpressionOperation.Or
                    ? state.Conditions.Any(c => Values.Matches(cabinet, doc, c, User))
                    : state.Conditions.All(c => Values.Matches(cabinet, doc, c, User));
            });
            return Values.Sort(hits, state.Sort);
        }

        private DocumentsQueryResult RunQuery(QueryState state)
        {
            CabinetData cabinet = Cabinet(state.CabinetId);
            List<DocData> hits = Select(cabinet, state);
            DocumentsQueryResult result = new DocumentsQueryResult
            {
                Conn = Conn,
                Title = state.Title,
                Count = new DocumentsQueryResultCount { Value = hits.Count, HasMore = state.Start + state.Count < hits.Count }
            };
            result.Items.AddRange(hits.Skip(state.Start).Take(state.Count).Select(d => MakeDocument(cabinet, d, state.IncludeSuggestions)));
            result.Next = new QueryState
            {
                CabinetId = state.CabinetId,
                Title = state.Title,
                Conditions = state.Conditions,
                Operation = state.Operation,
                Sort = state.Sort,
                Start = state.Start + state.Count,
                Count = state.Count,
                IncludeSuggestions = state.IncludeSuggestions
            };
            return result;
        }

        public DocumentsQueryResult NextPage(QueryState next)
        {
            CabinetData cabinet = Cabinet(next.CabinetId);
            if (next.Start >= Select(cabinet, next).Count)
            {
                throw Errors.NotFound(Codes.ObjectNotFound, "There are no more documents.");
            }
            return RunQuery(next);
        }

        public DocumentsQueryResult ListDocuments(string cabinetId, string[] orderBy, int page, int count, bool includeSuggestions)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            List<SortedField> sort = new List<SortedField>();
            foreach (string entry in orderBy ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }
                string[] parts = entry.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                sort.Add(SortedField.Create(parts[0], parts.Length > 1 && string.Equals(parts[1], "Desc", StringComparison.OrdinalIgnoreCase) ? SortDirection.Desc : SortDirection.Asc));
            }
            if (sort.Count == 0)
            {
                sort.Add(SortedField.Create("DWSTOREDATETIME", SortDirection.Desc));
            }
            int size = count > 0 ? count : 50;
            return RunQuery(new QueryState
            {
                CabinetId = cabinet.Id,
                Title = cabinet.Name,
                Conditions = new List<DialogExpressionCondition>(),
                Sort = sort,
                Start = Math.Max(0, page) * size,
                Count = size,
                IncludeSuggestions = includeSuggestions
            });
        }

        public CountResult Count(string dialogId)
        {
            DialogData dialog = QueryDialog(dialogId);
            CabinetData cabinet = Cabinet(dialog.FileCabinetId);
            QueryState state = new QueryState
            {
                CabinetId = cabinet.Id,
                Conditions = dialog.Conditions.Select(c => new DialogExpressionCondition { DBName = c.DBName, Value = new List<string>(c.Value) }).ToList(),
                Sort = new List<SortedField>()
            };
            CountResult result = new CountResult();
            result.Group.Add(new CountGroup { Count = Select(cabinet, state).Count });
            return result;
        }

        // ---- select lists ----

        /// <summary>The distinct values of a field over the documents that the other fields' conditions select.</summary>
        public SelectListResult DialogSelectList(string dialogId, string fieldName, SelectListExpression expression)
        {
            DialogData dialog = QueryDialog(dialogId);
            CabinetData cabinet = Cabinet(dialog.FileCabinetId);
            FieldDef def = Values.FieldType(cabinet, fieldName);
            List<DialogExpressionCondition> conditions = (expression?.DialogExpression?.Condition ?? new List<DialogExpressionCondition>())
                .Where(c => c.DBName != fieldName).ToList();
            QueryState state = new QueryState
            {
                CabinetId = cabinet.Id,
                Conditions = conditions,
                Operation = expression?.DialogExpression?.Operation ?? DialogExpressionOperation.And,
                Sort = new List<SortedField>()
            };
            List<object> values = new List<object>();
            foreach (DocData doc in Select(cabinet, state))
            {
                if (doc.Values.TryGetValue(fieldName, out object value) && value != null)
                {
                    if (value is List<string> keywords)
                    {
                        values.AddRange(keywords);
                    }
                    else
                    {
                        values.Add(value);
                    }
                }
            }
            return MakeSelectListResult(def, values, expression);
        }

        public SelectListResult StampSelectList(string cabinetId, string stampId, string fieldName, SelectListExpression expression)
        {
            StampData stamp = Stamp(Cabinet(cabinetId), stampId);
            StampFieldData field = stamp.FormFields.FirstOrDefault(f => f.Name == fieldName) ?? throw Errors.NotFound(Codes.StampDeleted, "The stamp field is not available.");
            FieldDef def = new FieldDef { DBName = field.Name, Type = field.Type, Precision = field.Precision };
            List<object> values = (field.SelectList ?? new List<string>()).Select(v => Values.FromJson(v, def)).Where(v => v != null).ToList();
            return MakeSelectListResult(def, values, expression);
        }

        private static SelectListResult MakeSelectListResult(FieldDef def, List<object> values, SelectListExpression expression)
        {
            List<object> distinct = new List<object>();
            foreach (object value in values)
            {
                if (!distinct.Any(v => Values.Compare(v, value) == 0))
                {
                    distinct.Add(value);
                }
            }
            distinct.Sort(Values.Compare);
            HashSet<string> allowed = new HashSet<string>(FilterPrefix(distinct.Select(Values.Display), expression?.ValuePrefix));
            IEnumerable<object> page = distinct.Where(v => allowed.Contains(Values.Display(v))).Skip(Math.Max(0, expression?.Start ?? 0));
            int limit = expression == null ? 0 : (expression.Count > 0 ? expression.Count : expression.Limit);
            if (limit > 0)
            {
                page = page.Take(limit);
            }
            SelectListResult result = new SelectListResult();
            ItemChoiceType type = def.Type == "Keyword" ? ItemChoiceType.String : Values.ItemType(def);
            foreach (object value in page)
            {
                result.Value.Add(value is DateTime date ? date.ToString(def.Type == "Date" ? "d" : "g", CultureInfo.CurrentCulture) : Values.Display(value));
                result.TypedValue.Add(new DocumentIndexFieldValue { ItemElementName = type, Item = value });
            }
            return result;
        }

        // ---- single documents ----

        internal Document MakeDocument(CabinetData cabinet, DocData d, bool includeSuggestions = true)
        {
            Document doc = new Document
            {
                Conn = Conn,
                FileCabinetId = cabinet.Id,
                Id = d.Id,
                Title = d.Title,
                Flags = new DocumentFlags { IsDBRecord = d.IsDBRecord, IsEmail = d.IsEmail, HasAppendedDocuments = d.HasAppendedDocuments },
                IntellixTrust = Enum.TryParse(d.IntellixTrust, out IntellixTrust trust) ? trust : IntellixTrust.None,
                SectionCount = d.Sections.Count,
                FileDownloadRelationLink = d.IsDBRecord ? null : "FileCabinets/" + cabinet.Id + "/Documents/" + d.Id + "/FileDownload",
                FileSize = d.IsDBRecord ? 0 : Files.Original(cabinet, d).Length,
                Sections = d.Sections.Select(s => MakeSection(cabinet, d, s)).ToList()
            };
            foreach (FieldDef def in cabinet.Fields)
            {
                d.Values.TryGetValue(def.DBName, out object value);
                doc.Fields.Add(new DocumentIndexField
                {
                    FieldName = def.DBName,
                    FieldLabel = def.Label ?? def.DBName,
                    ReadOnly = def.DBName.StartsWith("DW", StringComparison.Ordinal),
                    IsNull = value == null,
                    ItemElementName = Values.ItemType(def),
                    Item = ItemOf(value)
                });
            }
            foreach (KeyValuePair<string, object> extra in d.Values.Where(v => !cabinet.Fields.Any(f => f.DBName == v.Key)))
            {
                doc.Fields.Add(new DocumentIndexField { FieldName = extra.Key, FieldLabel = extra.Key, ReadOnly = true, ItemElementName = ItemChoiceType.String, Item = Values.Display(extra.Value) });
            }
            if (includeSuggestions)
            {
                // A tray's suggestions are for the fields of the file cabinet it stores into.
                CabinetData target = Org.FileCabinets.FirstOrDefault(c => c.Id == cabinet.AssignedCabinetId) ?? cabinet;
                foreach (SuggestionData s in d.Suggestions)
                {
                    FieldDef def = Values.FieldType(target, s.DBName);
                    SuggestionField field = new SuggestionField
                    {
                        DBName = s.DBName,
                        Name = s.Name ?? def.Label,
                        Confidence = Enum.TryParse(s.Confidence, out IntellixFieldTrust confidence) ? confidence : IntellixFieldTrust.NotRead
                    };
                    field.Value.AddRange(s.Values.Select(v => MakeValue(def, Values.FromJson(v, def))));
                    doc.Suggestions.Add(field);
                }
            }
            return doc;
        }

        public Document GetDocument(string cabinetId, int id)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            return MakeDocument(cabinet, Doc(cabinet, id));
        }

        public DocumentIndexFields UpdateFields(string cabinetId, int id, UpdateIndexFieldsInfo info)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            DocData doc = Doc(cabinet, id);
            if (!cabinet.Rights.Contains((int)Right.ModifyIndex) || User.License == (int)DWProductTypes.BasicService)
            {
                throw Errors.Forbidden("You may not change the index data of this document.");
            }
            CheckLock(doc);
            ApplyFields(cabinet, doc, info?.Field);
            NameFromDialog(Org.Dialogs.FirstOrDefault(d => d.Id == info?.DialogId), doc);
            doc.Values["DWMODDATETIME"] = DateTime.UtcNow;
            Server.Save();
            DocumentIndexFields result = new DocumentIndexFields();
            result.Field.AddRange(MakeDocument(cabinet, doc).Fields);
            return result;
        }

        /// <summary>The dialog's field used as the document name gives the document its title, when it holds a value.</summary>
        private static void NameFromDialog(DialogData dialog, DocData doc)
        {
            DialogFieldData nameField = dialog?.Fields.FirstOrDefault(f => f.UsedAsDocumentName);
            if (nameField != null && doc.Values.TryGetValue(nameField.DBName, out object name) && name != null)
            {
                doc.Title = Values.Display(name);
            }
        }

        private static void ApplyFields(CabinetData cabinet, DocData doc, List<DocumentIndexField> fields)
        {
            foreach (DocumentIndexField field in fields ?? new List<DocumentIndexField>())
            {
                if (string.IsNullOrEmpty(field.FieldName))
                {
                    continue;
                }
                FieldDef def = Values.FieldType(cabinet, field.FieldName);
                object value = field.IsNull ? null : Values.FromItem(field.Item, def);
                if (value == null)
                {
                    doc.Values.Remove(field.FieldName);
                }
                else
                {
                    doc.Values[field.FieldName] = value;
                }
                if (field.FieldName == "DWNAME" || field.FieldName == "DWWBDOCNAME")
                {
                    doc.Title = value as string ?? doc.Title;
                }
            }
        }

        private void CheckLock(DocData doc)
        {
            if (doc.LockedBy != null && doc.LockedBy != User.Name && doc.LockedUntil > DateTime.UtcNow)
            {
                throw Errors.Make(System.Net.HttpStatusCode.Conflict, 0, "The document is locked by " + doc.LockedBy + ".");
            }
        }

        public string Lock(string cabinetId, int id, LockInfo info)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            DocData doc = Doc(cabinet, id);
            CheckLock(doc);
            TimeSpan interval = TimeSpan.TryParse(info?.Interval, CultureInfo.InvariantCulture, out TimeSpan parsed) ? parsed : TimeSpan.FromMinutes(1);
            doc.LockedBy = User.Name;
            doc.LockedUntil = DateTime.UtcNow + interval;
            return "Locked";
        }

        public string Unlock(string cabinetId, int id)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            DocData doc = Doc(cabinet, id);
            if (doc.LockedBy == User.Name)
            {
                doc.LockedBy = null;
            }
            return "Unlocked";
        }

        // ---- transfer and upload ----

        /// <summary>Stores documents of a tray (or cabinet) into the store dialog's file cabinet with the given index values.</summary>
        public DocumentsQueryResult Transfer(string dialogId, DocumentsTransferInfo info)
        {
            DialogData dialog = QueryDialog(dialogId);
            CabinetData target = Cabinet(dialog.FileCabinetId);
            CabinetData source = Cabinet(info.SourceFileCabinetId);
            DocumentsQueryResult result = new DocumentsQueryResult { Conn = Conn, Title = target.Name, Count = new DocumentsQueryResultCount() };
            foreach (Document sent in info.Documents ?? new List<Document>())
            {
                DocData original = Doc(source, sent.Id);
                CheckLock(original);
                DocData copy = new DocData
                {
                    Id = target.Documents.Count == 0 ? 1 : target.Documents.Max(d => d.Id) + 1,
                    Title = original.Title,
                    IsEmail = original.IsEmail,
                    Sections = original.Sections.Select(s => new SectionData { Pages = s.Pages, Text = s.Text, Content = s.Content, ContentName = s.ContentName, SignatureStatus = new List<string>(s.SignatureStatus) }).ToList()
                };
                foreach (KeyValuePair<string, object> value in original.Values)
                {
                    if (value.Key.StartsWith("DW", StringComparison.Ordinal) || target.Fields.Any(f => f.DBName == value.Key))
                    {
                        copy.Values[value.Key] = value.Value is List<string> list ? new List<string>(list) : value.Value;
                    }
                }
                copy.Values["DWSTOREDATETIME"] = DateTime.UtcNow;
                copy.Values["DWMODDATETIME"] = DateTime.UtcNow;
                ApplyFields(target, copy, sent.Fields);
                NameFromDialog(dialog, copy);
                Values.InitDocument(target, copy);
                target.Documents.Add(copy);
                if (!info.KeepSource)
                {
                    source.Documents.Remove(original);
                }
                result.Items.Add(MakeDocument(target, copy));
            }
            result.Count.Value = result.Items.Count;
            Server.Save();
            return result;
        }

        public Document Upload(string cabinetId, string fileName, byte[] bytes, Document meta)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            if (User.License == (int)DWProductTypes.BasicService && !cabinet.IsBasket)
            {
                throw Errors.Forbidden("Your licence does not allow storing documents.");
            }
            string extension = Path.GetExtension(fileName ?? "") ?? "";
            DocData doc = new DocData
            {
                Id = cabinet.Documents.Count == 0 ? 1 : cabinet.Documents.Max(d => d.Id) + 1,
                Title = meta?.Title ?? Path.GetFileNameWithoutExtension(fileName),
                IntellixTrust = "Success"
            };
            SectionData section = new SectionData { Pages = 1, Content = bytes, ContentName = fileName, Text = Path.GetFileName(fileName) };
            doc.Sections.Add(section);
            doc.Values["DWEXTENSION"] = extension.ToLowerInvariant();
            doc.Values["DWSTOREDATETIME"] = DateTime.UtcNow;
            doc.Values["DWMODDATETIME"] = DateTime.UtcNow;
            foreach (string nameField in new[] { "DWNAME", "DWWBDOCNAME" })
            {
                if (cabinet.Fields.Any(f => f.DBName == nameField))
                {
                    doc.Values[nameField] = doc.Title;
                }
            }
            ApplyFields(cabinet, doc, meta?.Fields);
            Values.InitDocument(cabinet, doc);
            cabinet.Documents.Add(doc);
            Server.Save();
            return MakeDocument(cabinet, doc);
        }

        // ---- downloads and images ----

        public Stream Download(string cabinetId, int id, FileDownload download)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            DocData doc = Doc(cabinet, id);
            if (doc.IsDBRecord)
            {
                throw Errors.NotFound(Codes.ObjectNotFound, "A data record has no file.");
            }
            byte[] bytes = download != null && download.TargetFileType == FileDownloadType.PDF
                ? Files.Pdf(cabinet, doc, download.KeepAnnotations)
                : Files.Original(cabinet, doc);
            return new MemoryStream(bytes, false);
        }

        public Stream DocumentThumbnail(string cabinetId, int id)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            DocData doc = Doc(cabinet, id);
            SectionData first = doc.Sections.FirstOrDefault();
            return new MemoryStream(Images.Page(doc, first, 0, true), false);
        }

        private (CabinetData, DocData, SectionData) FindSection(string cabinetId, string sectionId)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            foreach (DocData doc in cabinet.Documents)
            {
                SectionData section = doc.Sections.FirstOrDefault(s => s.Id == sectionId);
                if (section != null)
                {
                    return (cabinet, doc, section);
                }
            }
            throw Errors.NotFound(Codes.DocumentNotFound, "The section " + sectionId + " does not exist.");
        }

        private Section MakeSection(CabinetData cabinet, DocData doc, SectionData s)
        {
            Section section = new Section { Conn = Conn, FileCabinetId = cabinet.Id, Id = s.Id, PageCount = s.Pages, HaveMorePages = false };
            foreach (string status in s.SignatureStatus)
            {
                if (Enum.TryParse(status, out SignatureStatus value))
                {
                    section.SignatureStatus.Add(value);
                }
            }
            return section;
        }

        public Section GetSection(string cabinetId, string sectionId)
        {
            (CabinetData cabinet, DocData doc, SectionData section) = FindSection(cabinetId, sectionId);
            return MakeSection(cabinet, doc, section);
        }

        private Page MakePage(CabinetData cabinet, SectionData section, int pageNum)
        {
            Page page = new Page
            {
                Conn = Conn,
                FileCabinetId = cabinet.Id,
                SectionId = section.Id,
                PageNum = pageNum,
                Data = new PageData
                {
                    Width = Images.PageWidth,
                    Height = Images.PageHeight,
                    DpiX = Images.Dpi,
                    DpiY = Images.Dpi,
                    ContentArea = new DWRectangle { Left = 0, Top = 0, Width = Images.PageWidth * 1440.0 / Images.Dpi, Height = Images.PageHeight * 1440.0 / Images.Dpi }
                }
            };
            page.Links.Add(new Link { rel = "self", href = "FileCabinets/" + cabinet.Id + "/Sections/" + section.Id + "/Pages/" + pageNum });
            page.Links.Add(new Link { rel = "stampBestPosition", href = "FileCabinets/" + cabinet.Id + "/Sections/" + section.Id + "/Pages/" + pageNum + "/StampBestPosition" });
            return page;
        }

        public Pages GetPages(string cabinetId, string sectionId, int firstPage, int count)
        {
            (CabinetData cabinet, DocData doc, SectionData section) = FindSection(cabinetId, sectionId);
            Pages pages = new Pages();
            int end = count > 0 ? Math.Min(section.Pages, firstPage + count) : section.Pages;
            for (int i = Math.Max(0, firstPage); i < end; i++)
            {
                pages.Page.Add(MakePage(cabinet, section, i));
            }
            return pages;
        }

        private SectionData PageSection(string cabinetId, string sectionId, int pageNum, out DocData doc, out CabinetData cabinet)
        {
            SectionData section;
            (cabinet, doc, section) = FindSection(cabinetId, sectionId);
            if (pageNum < 0 || pageNum >= section.Pages)
            {
                throw Errors.NotFound(Codes.ObjectNotFound, "The page " + pageNum + " does not exist.");
            }
            return section;
        }

        public Page GetPage(string cabinetId, string sectionId, int pageNum)
        {
            SectionData section = PageSection(cabinetId, sectionId, pageNum, out DocData doc, out CabinetData cabinet);
            return MakePage(cabinet, section, pageNum);
        }

        public Stream PageImage(string cabinetId, string sectionId, int pageNum, bool thumbnail)
        {
            SectionData section = PageSection(cabinetId, sectionId, pageNum, out DocData doc, out CabinetData cabinet);
            return new MemoryStream(Images.Page(doc, section, pageNum, thumbnail), false);
        }

        // ---- stamps ----

        internal StampData Stamp(CabinetData cabinet, string stampId)
        {
            return cabinet.Stamps.FirstOrDefault(s => s.Id == stampId)
                ?? throw Errors.NotFound(Codes.StampDeleted, "The stamp " + stampId + " is not available.");
        }

        public Stamps GetStamps(string cabinetId)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            Stamps result = new Stamps();
            if (!cabinet.Rights.Contains((int)Right.StampsInFileCabinet))
            {
                return result;
            }
            foreach (StampData s in cabinet.Stamps)
            {
                Stamp stamp = new Stamp
                {
                    Conn = Conn,
                    FileCabinetId = cabinet.Id,
                    Id = s.Id,
                    Name = s.Name,
                    DisplayName = s.DisplayName ?? s.Name,
                    Color = s.Color,
                    Item = s.Type == "Bitmap" ? new BitmapStamp() : s.Type == "Stroke" ? new StrokeStamp() : (object)new TextStamp(),
                    PasswordProtected = !string.IsNullOrEmpty(s.Password),
                    CloseAfterStampSet = s.CloseAfterStampSet,
                    AutomaticallyOpenNextDocument = s.AutomaticallyOpenNextDocument,
                    IsHidden = s.IsHidden,
                    Signature = Enum.TryParse(s.Signature, out StampSignatureType signature) ? signature : StampSignatureType.None
                };
                foreach (StampFieldData f in s.FormFields)
                {
                    FieldDef def = new FieldDef { DBName = f.Name, Type = f.Type, Precision = f.Precision };
                    stamp.FormField.Add(new StampFormField
                    {
                        Conn = Conn,
                        FileCabinetId = cabinet.Id,
                        StampId = s.Id,
                        Name = f.Name,
                        Label = f.Label ?? f.Name,
                        DWFieldType = Values.DWType(def),
                        Precision = f.Precision,
                        Length = f.Length,
                        NotEmpty = f.NotEmpty,
                        SelectListsAssigned = f.SelectList != null && f.SelectList.Count > 0,
                        SimpleSelectListRelationLink = f.SelectList != null && f.SelectList.Count > 0 ? "FileCabinets/" + cabinet.Id + "/Stamps/" + s.Id + "/Fields/" + f.Name + "/SimpleSelectList" : null
                    });
                }
                result.Stamp.Add(stamp);
            }
            return result;
        }

        public Stream StampSvg(string cabinetId, string stampId, FormFieldValues values)
        {
            StampData stamp = Stamp(Cabinet(cabinetId), stampId);
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Images.StampSvg(stamp, values?.Field)), false);
        }

        public DWPoint StampBestPosition(string cabinetId, string sectionId, int pageNum)
        {
            SectionData section = PageSection(cabinetId, sectionId, pageNum, out DocData doc, out CabinetData cabinet);
            int placed = section.Marks.TryGetValue(pageNum, out List<PageMark> marks) ? marks.Count : 0;
            return new DWPoint { X = 1440 * 0.5, Y = 1440 * (0.5 + 0.6 * placed) };
        }

        public Annotation PlaceStamp(string cabinetId, string sectionId, int pageNum, StampPlacement placement)
        {
            SectionData section = PageSection(cabinetId, sectionId, pageNum, out DocData doc, out CabinetData cabinet);
            if (!cabinet.Rights.Contains((int)Right.StampsInFileCabinet) || User.License == (int)DWProductTypes.BasicService || doc.IsDBRecord || !section.SignatureStatus.Contains("Stamp"))
            {
                throw Errors.Forbidden("Stamping this document is not allowed.");
            }
            StampData stamp = Stamp(cabinet, placement.StampId);
            if (!string.IsNullOrEmpty(stamp.Password) && placement.Password != stamp.Password)
            {
                throw Errors.Unauthorized("The stamp password is not correct.");
            }
            foreach (StampFieldData field in stamp.FormFields.Where(f => f.NotEmpty))
            {
                FormFieldValue value = placement.Field?.FirstOrDefault(v => v.Name == field.Name);
                if (value == null || (string.IsNullOrEmpty(value.Value) && value.TypedValue?.Item == null))
                {
                    throw Errors.Unprocessable("The stamp field " + field.Name + " must be filled in.");
                }
            }
            CheckLock(doc);
            string text = stamp.DisplayName ?? stamp.Name;
            if (placement.Field != null && placement.Field.Count > 0)
            {
                text += ": " + string.Join(", ", placement.Field.Select(f => f.Value ?? Values.Display(f.TypedValue?.Item is DocumentIndexFieldKeywords k ? k.Keyword : f.TypedValue?.Item)));
            }
            AddMark(section, pageNum, new PageMark { StampId = stamp.Id, Color = stamp.Color, X = placement.Location?.X ?? 0, Y = placement.Location?.Y ?? 0, Text = text });
            if (stamp.Signature == "Signature")
            {
                section.SignatureStatus.Remove("Annotation");
                section.SignatureStatus.Remove("Stamp");
            }
            doc.Values["DWMODDATETIME"] = DateTime.UtcNow;
            Server.Save();
            // This stub always returns an empty Annotation that carries none of the placed stamp,
            // unlike the DocuWare Platform, which answers with the annotation it stored on the
            // page.
            return new Annotation();
        }

        public Annotation PlaceAnnotations(string cabinetId, string sectionId, int pageNum, AnnotationsPlacement placement)
        {
            SectionData section = PageSection(cabinetId, sectionId, pageNum, out DocData doc, out CabinetData cabinet);
            foreach (object item in placement?.Items ?? new List<object>())
            {
                switch (item)
                {
                    case DecisionStampPlacement decision:
                        ConfirmDecisionByStamp(decision);
                        AddMark(section, pageNum, new PageMark { StampId = "decision-" + decision.DecisionId, Color = "#008000", X = decision.Location?.X ?? 0, Y = decision.Location?.Y ?? 0, Text = "Decision " + decision.DecisionId });
                        break;
                    case DocuWare.Platform.Bpw.Schemas.DecisionStampPlacement bpwDecision:
                        AddMark(section, pageNum, new PageMark { StampId = "decision-" + bpwDecision.DecisionId, Color = "#008000", X = bpwDecision.Location?.X ?? 0, Y = bpwDecision.Location?.Y ?? 0, Text = "Decision " + bpwDecision.DecisionId });
                        break;
                }
            }
            doc.Values["DWMODDATETIME"] = DateTime.UtcNow;
            Server.Save();
            // This stub always returns an empty Annotation here as well, unlike the DocuWare
            // Platform, which returns the annotations it placed.
            return new Annotation();
        }

        private static void AddMark(SectionData section, int pageNum, PageMark mark)
        {
            if (!section.Marks.TryGetValue(pageNum, out List<PageMark> marks))
            {
                marks = new List<PageMark>();
                section.Marks[pageNum] = marks;
            }
            marks.Add(mark);
        }
    }
}
