// Stands in for the integration-URL parser of the server client library (the *.WebIntegration namespace).
// The replacement reads its own plain query-string form:
//   https://HOST/PATH/Integration?type=SEARCH&fileCabinet=GUID&searchDialog=GUID&resultList=GUID&docId=12
//       &displayOneDoc=true&workflowId=GUID&workflowInstanceId=GUID&workflowTaskId=GUID&role=CONTROLLER
//       &webBasket=ID&sourceCabinet=ID&query=TEXT&queryInvariant=true&value.FIELD=VALUE
// An "encrypted=..." parameter marks the link as encrypted (not readable here).
using System;
using System.Collections.Generic;
using System.Net;

namespace DocuWare.WebIntegration
{
    public enum IntegrationType
    {
        NONE = 0,
        RESULT_VIEWER,
        VIEWER_AND_RESULT_LIST,
        SEARCH,
        WORKFLOW_TASK_INFO,
        WORKFLOW_TASKS,
        INFO_DIALOG,
        WEB_BASKET,
        WORKFLOW_TASK_SENT
    }

    public enum WorkflowRoleType
    {
        USER = 0,
        CONTROLLER = 1
    }

    public class DialogFieldValue
    {
        public string FieldName { get; set; }

        public string Value { get; set; }
    }

    public class IntegrationInfo
    {
        public bool IsEncrypted { get; set; }
    }

    public class IntegrationParameters
    {
        internal List<DialogFieldValue> DialogValues = new List<DialogFieldValue>();

        public IntegrationType IntegrationType { get; set; }

        public bool DisplayOneDoc { get; set; }

        public string DocId { get; set; }

        public Guid ResultListGuid { get; set; }

        public Guid FileCabinetGuid { get; set; }

        public Guid SearchDialogGuid { get; set; }

        public Guid WorkflowId { get; set; }

        public Guid WorkflowInstanceId { get; set; }

        public Guid WorkflowTaskId { get; set; }

        public WorkflowRoleType WorkflowRoleType { get; set; }

        public string WebBasketId { get; set; }

        public string SourceCabinetId { get; set; }

        public string Query { get; set; }

        public bool QueryInInvariantCulture { get; set; }

        public List<DialogFieldValue> GetDialogValues()
        {
            return DialogValues;
        }
    }

    public class DWIntegrationUrl
    {
        public IntegrationParameters Parameters { get; private set; }

        public IntegrationInfo Info { get; private set; }

        /// <summary>The server part of the link: scheme, host, port and the path before "/Integration".</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Reads an integration link; throws FormatException when it is none.</summary>
        public static DWIntegrationUrl Parse(string url)
        {
            Uri uri = new Uri(url);
            if (uri.AbsolutePath.IndexOf("/Integration", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new FormatException("Not an integration link: " + url);
            }
            DWIntegrationUrl result = new DWIntegrationUrl { Parameters = new IntegrationParameters(), Info = new IntegrationInfo() };
            int integration = uri.AbsolutePath.IndexOf("/Integration", StringComparison.OrdinalIgnoreCase);
            result.BaseUrl = uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.Substring(0, integration);
            IntegrationParameters p = result.Parameters;
            string query = uri.Query.TrimStart('?');
            foreach (string part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string key = eq < 0 ? part : part.Substring(0, eq);
                string value = eq < 0 ? "" : WebUtility.UrlDecode(part.Substring(eq + 1));
                switch (key)
                {
                    case "type":
                        p.IntegrationType = Enum.TryParse(value, true, out IntegrationType type) ? type : IntegrationType.NONE;
                        break;
                    case "fileCabinet":
                        p.FileCabinetGuid = ParseGuid(value);
                        break;
                    case "searchDialog":
                        p.SearchDialogGuid = ParseGuid(value);
                        break;
                    case "resultList":
                        p.ResultListGuid = ParseGuid(value);
                        break;
                    case "docId":
                        p.DocId = value;
                        break;
                    case "displayOneDoc":
                        p.DisplayOneDoc = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "workflowId":
                        p.WorkflowId = ParseGuid(value);
                        break;
                    case "workflowInstanceId":
                        p.WorkflowInstanceId = ParseGuid(value);
                        break;
                    case "workflowTaskId":
                        p.WorkflowTaskId = ParseGuid(value);
                        break;
                    case "role":
                        p.WorkflowRoleType = Enum.TryParse(value, true, out WorkflowRoleType role) ? role : WorkflowRoleType.USER;
                        break;
                    case "webBasket":
                        p.WebBasketId = value;
                        break;
                    case "sourceCabinet":
                        p.SourceCabinetId = value;
                        break;
                    case "query":
                        p.Query = value;
                        break;
                    case "queryInvariant":
                        p.QueryInInvariantCulture = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "encrypted":
                        result.Info.IsEncrypted = true;
                        break;
                    default:
                        if (key.StartsWith("value.", StringComparison.Ordinal))
                        {
                            p.DialogValues.Add(new DialogFieldValue { FieldName = key.Substring(6), Value = value });
                        }
                        break;
                }
            }
            return result;
        }

        private static Guid ParseGuid(string value)
        {
            return Guid.TryParse(value, out Guid guid) ? guid : Guid.Empty;
        }
    }
}
