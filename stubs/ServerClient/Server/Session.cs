// Part of the in-process replacement of the document server: one signed-in user's session, and the
// organization-level relations (organization, user info, file cabinets, dialogs, lists, sequences).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http.Client;
using Newtonsoft.Json.Linq;

namespace DocumentServer
{
    internal partial class Session
    {
        public Server Server;
        public OrgData Org;
        public UserData User;
        public ServiceConnection Conn;
        public volatile bool Closed;

        /// <summary>Throws as the server would: unreachable while offline, 401 once the session is gone.</summary>
        public void Check()
        {
            if (!ServerReplacement.Online)
            {
                throw Errors.Unreachable(new Uri(Server.Data.ServerUrl).Host);
            }
            if (Closed || Server != Server.Current)
            {
                throw Errors.Unauthorized("The session has ended. Please sign in again.");
            }
        }

        private Uri BaseUri
        {
            get { return new Uri(Server.Data.ServerUrl.TrimEnd('/') + "/"); }
        }

        // ---- organization ----

        public Organizations GetOrganizations()
        {
            Organization org = new Organization { Conn = Conn, Id = Org.Id, Name = Org.Name };
            if (Org.WorkflowLicense)
            {
                org.Links.Add(new Link { rel = "bpwService", href = "Organizations/" + Org.Id + "/BpwService" });
            }
            Organizations result = new Organizations();
            result.Organization.Add(org);
            return result;
        }

        /// <summary>
        /// Only the user name and booked license are filled in; the user's long name and email from
        /// the data file are not returned here.
        /// </summary>
        public UserInfo GetUserInfo()
        {
            return new UserInfo
            {
                User = new UserInfoUser { Name = User.Name },
                LoginInfo = new LoginInfo { BookedLicense = (DWProductTypes)User.License }
            };
        }

        public Groups GetGroups()
        {
            Groups result = new Groups();
            result.Item.AddRange(Org.Groups.Select(g => new Group { Conn = Conn, Id = g.Id, Name = g.Name }));
            return result;
        }

        public Users GetGroupUsers(string groupId)
        {
            GroupData group = Org.Groups.FirstOrDefault(g => g.Id == groupId) ?? throw Errors.NotFound(Codes.ObjectNotFound, "The group is not known.");
            Users result = new Users();
            result.User.AddRange(group.Users.Select(u => new User { Name = u }));
            return result;
        }

        public Roles GetRoles()
        {
            Roles result = new Roles();
            result.Item.AddRange(Org.Roles.Select(r => new Role { Name = r }));
            return result;
        }

        public SubstitutionLists GetSubstitutionLists()
        {
            SubstitutionLists result = new SubstitutionLists();
            result.Item.AddRange(Org.SubstitutionLists.Select(l => new SubstitutionList { Conn = Conn, Guid = l.Guid, Name = l.Name }));
            return result;
        }

        public SubstitutionRules GetSubstitutionRules(string guid)
        {
            ListData list = Org.SubstitutionLists.FirstOrDefault(l => l.Guid == guid) ?? throw Errors.NotFound(Codes.ObjectNotFound, "The substitution list is not known.");
            SubstitutionRules result = new SubstitutionRules();
            result.Item.AddRange(list.Values.Select(v => new SubstitutionRule { Name = v }));
            return result;
        }

        public SelectListInfos GetSelectListInfos()
        {
            SelectListInfos result = new SelectListInfos();
            result.SelectLists.AddRange(Org.SelectLists.Select(l => new SelectListInfo { Conn = Conn, Guid = l.Guid, Name = l.Name }));
            return result;
        }

        public SelectListValuesResult GetSelectListValues(string guid, SelectListValuesQuery query)
        {
            ListData list = Org.SelectLists.FirstOrDefault(l => l.Guid == guid) ?? throw Errors.NotFound(Codes.ObjectNotFound, "The select list is not known.");
            IEnumerable<string> values = FilterPrefix(list.Values, query.ValuePrefix).OrderBy(v => v, StringComparer.OrdinalIgnoreCase);
            values = values.Skip(Math.Max(0, query.Start));
            if (query.Count > 0)
            {
                values = values.Take(query.Count);
            }
            SingleColumnSelectListValues column = new SingleColumnSelectListValues();
            foreach (string value in values)
            {
                column.Value.Add(value);
                column.TypedValue.Add(new TypedItem { Item = TypedListValue(value, query.ReturnType) });
            }
            return new SelectListValuesResult { SingleColumn = column };
        }

        private static object TypedListValue(string value, string returnType)
        {
            switch (returnType)
            {
                case "Int":
                    return (long)(Values.ParseDecimal(value) ?? 0m);
                case "Decimal":
                    return Values.ParseDecimal(value) ?? 0m;
                case "Date":
                case "DateTime":
                    return Values.ParseDate(value) ?? DateTime.MinValue;
                default:
                    return value;
            }
        }

        internal static IEnumerable<string> FilterPrefix(IEnumerable<string> values, string prefix)
        {
            if (string.IsNullOrEmpty(prefix) || prefix == "*")
            {
                return values;
            }
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(
                "^" + System.Text.RegularExpressions.Regex.Escape(prefix.Trim('"')).Replace("\\*", ".*") + (prefix.EndsWith("*", StringComparison.Ordinal) ? "" : ".*") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return values.Where(v => regex.IsMatch(v ?? ""));
        }

        // ---- file cabinets ----

        internal CabinetData Cabinet(string id)
        {
            return Org.FileCabinets.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw Errors.NotFound(Codes.FileCabinetHidden, "The file cabinet " + id + " is not available.");
        }

        private FileCabinet MakeFileCabinet(CabinetData c)
        {
            FileCabinet fc = new FileCabinet
            {
                Conn = Conn,
                Id = c.Id,
                Name = c.Name,
                Color = c.Color,
                IsBasket = c.IsBasket,
                Default = c.Default,
                Usable = c.Usable,
                AssignedCabinetId = c.AssignedCabinetId,
                IntellixDialogId = c.IntellixDialogId,
                DocumentsRelationLink = "FileCabinets/" + c.Id + "/Documents",
                Proxy = new HttpClientProxy(BaseUri)
            };
            fc.Rights.AddRange(c.Rights.Select(r => (Right)r));
            return fc;
        }

        public FileCabinets GetFileCabinets()
        {
            FileCabinets result = new FileCabinets();
            result.FileCabinet.AddRange(Org.FileCabinets.Select(MakeFileCabinet));
            return result;
        }

        public FileCabinet GetFileCabinet(string id)
        {
            return MakeFileCabinet(Cabinet(id));
        }

        public SequenceResult NextSequenceElement(string cabinetId, SequenceRequest request)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            string id = request?.SequenceId ?? "";
            cabinet.Sequences.TryGetValue(id, out long next);
            if (next == 0)
            {
                next = 1;
            }
            cabinet.Sequences[id] = next + 1;
            Server.Save();
            return new SequenceResult { NextElement = next.ToString(CultureInfo.InvariantCulture) };
        }

        // ---- dialogs ----

        internal DialogData DialogData(string id)
        {
            DialogData dialog = Org.Dialogs.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
            if (dialog == null)
            {
                throw Errors.NotFound(Codes.SearchDialogRemoved, "The dialog " + id + " is not available.");
            }
            return dialog;
        }

        private void FillInfo(DialogInfo info, DialogData d)
        {
            info.Conn = Conn;
            info.Id = d.Id;
            info.DisplayName = d.DisplayName;
            info.Color = d.Color;
            info.IsDefault = d.IsDefault;
            info.IsForMobile = d.IsForMobile;
            info.Type = (DialogTypes)d.Type;
            info.AssignedDialogId = d.AssignedDialogId;
            info.FileCabinetId = d.FileCabinetId;
        }

        public DialogInfos GetDialogInfos()
        {
            DialogInfos result = new DialogInfos();
            foreach (DialogData d in Org.Dialogs)
            {
                DialogInfo info = new DialogInfo();
                FillInfo(info, d);
                result.Dialog.Add(info);
            }
            return result;
        }

        public Dialog GetDialog(string id)
        {
            return MakeDialog(DialogData(id));
        }

        private Dialog MakeDialog(DialogData d)
        {
            CabinetData cabinet = Cabinet(d.FileCabinetId);
            Dialog dialog = new Dialog();
            FillInfo(dialog, d);
            foreach (DialogFieldData f in d.Fields)
            {
                dialog.Fields.Add(MakeDialogField(d, cabinet, f));
            }
            if (d.Type == (int)DialogTypes.Search || d.Type == (int)DialogTypes.TaskList)
            {
                dialog.Query = new DialogQuery { Conn = Conn, DialogId = d.Id };
                dialog.Query.SortOrder.AddRange(d.SortOrder.Select(MakeSort));
            }
            if (d.Type == (int)DialogTypes.TaskList)
            {
                DialogExpression conditions = new DialogExpression { Operation = DialogExpressionOperation.And, Count = 50 };
                conditions.Condition.AddRange(d.Conditions.Select(c => new DialogExpressionCondition { DBName = c.DBName, Value = new List<string>(c.Value) }));
                conditions.SortOrder = d.SortOrder.Select(MakeSort).ToList();
                dialog.Properties = new DialogPropertiesTaskList { Conditions = conditions };
            }
            else
            {
                dialog.Properties = new DialogProperties();
            }
            return dialog;
        }

        internal static SortedField MakeSort(SortData s)
        {
            return SortedField.Create(s.Field, string.Equals(s.Direction, "Desc", StringComparison.OrdinalIgnoreCase) ? SortDirection.Desc : SortDirection.Asc);
        }

        private DialogField MakeDialogField(DialogData d, CabinetData cabinet, DialogFieldData f)
        {
            FieldDef def = Values.FieldType(cabinet, f.DBName);
            DialogField field = new DialogField
            {
                Conn = Conn,
                DialogId = d.Id,
                DBFieldName = f.DBName,
                DlgLabel = f.Label ?? def.Label ?? f.DBName,
                Mask = f.Mask,
                MaskErrorText = f.MaskErrorText,
                SampleEditText = f.SampleEditText,
                Locked = f.Locked,
                ReadOnly = f.ReadOnly,
                NotEmpty = f.NotEmpty,
                Visible = f.Visible,
                SelectListsAssigned = f.SelectList,
                SelectListOnly = f.SelectListOnly,
                AllowFiltering = f.AllowFiltering,
                AssignedInternalSelectList = f.SelectList,
                UsedAsDocumentName = f.UsedAsDocumentName,
                SelectListType = Enum.TryParse(f.SelectListType, out SelectListType type) ? type : SelectListType.Internal,
                SimpleSelectListRelationLink = f.SelectList ? "Dialogs/" + d.Id + "/Fields/" + f.DBName + "/SimpleSelectList" : null,
                Precision = def.Precision,
                Length = def.Length,
                DWFieldType = f.DBName == "DocuWareFulltext" ? DWFieldType.Text : Values.DWType(def),
                SequenceId = f.SequenceId
            };
            foreach (JToken prefill in f.Prefill)
            {
                object value = Values.FromJson(prefill, def);
                field.PrefillValue.Add(MakeValue(def, value));
            }
            if (!string.IsNullOrEmpty(f.DynamicPrefill) && Enum.TryParse(f.DynamicPrefill, out DynamicValueType dynamic))
            {
                field.DynamicPrefillValue.Add(dynamic);
            }
            return field;
        }

        internal static DocumentIndexFieldValue MakeValue(FieldDef def, object value)
        {
            return new DocumentIndexFieldValue { ItemElementName = Values.ItemType(def), Item = ItemOf(value) };
        }

        internal static object ItemOf(object value)
        {
            if (value is List<string> keywords)
            {
                return new DocumentIndexFieldKeywords { Keyword = new List<string>(keywords) };
            }
            return value;
        }

        /// <summary>A file cabinet's own search dialog: every field of the cabinet.</summary>
        public Dialog GetCustomSearchDialog(string cabinetId)
        {
            CabinetData cabinet = Cabinet(cabinetId);
            DialogData d = new DialogData
            {
                Id = cabinet.Id + "-custom",
                DisplayName = cabinet.Name,
                Type = (int)DialogTypes.Search,
                FileCabinetId = cabinet.Id,
                AssignedDialogId = Org.Dialogs.FirstOrDefault(x => x.FileCabinetId == cabinet.Id && x.Type == (int)DialogTypes.ResultList)?.Id
            };
            d.Fields.AddRange(cabinet.Fields.Select(f => new DialogFieldData { DBName = f.DBName }));
            return MakeDialog(d);
        }

        /// <summary>The dialog a query runs on (a data-file dialog or a cabinet's custom search).</summary>
        internal DialogData QueryDialog(string dialogId)
        {
            if (dialogId != null && dialogId.EndsWith("-custom", StringComparison.Ordinal))
            {
                CabinetData cabinet = Cabinet(dialogId.Substring(0, dialogId.Length - "-custom".Length));
                return new DialogData { Id = dialogId, DisplayName = cabinet.Name, Type = (int)DialogTypes.Search, FileCabinetId = cabinet.Id };
            }
            return DialogData(dialogId);
        }
    }
}
