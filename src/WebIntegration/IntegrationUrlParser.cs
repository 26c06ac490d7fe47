/*
 * Parses integration links that reach the app, possibly wrapped in a redirect link or given with a
 * dwmobile scheme, into a DWIntegrationUrl and classifies what they request. The constructor
 * unwraps and decodes the link, converts older link forms through LegacyIntegrationUrlParser and
 * parses the result. It throws IntegrationURLException when any step fails or Type reports
 * NotSupported, so a constructed instance has a supported type. Type and the other properties read
 * ParsedUrl.Parameters on each access.
 */
using System;
using Mobile4.Droid.Localization;
using DocuWare.WebIntegration;
using System.Collections.Generic;
using Mobile4.WebIntegration;
using System.Net;

namespace Mobile4.WebIntegration
{
    public static class IntegrationLinkFacade
    {
        /// <summary>
        /// Extension entry point; links that cannot be used surface as IntegrationURLException.
        /// </summary>
        public static IntegrationURL ParseIntegrationUrl(this string url)
        {
            return new IntegrationURL(url);
        }

    }

    public class IntegrationURL
    {

        /// <summary>
        /// Marks a link already in integration form; after scheme rewriting, links without it go
        /// through the legacy converter.
        /// </summary>
        private static readonly string integrationLinkIndicator = "/Integration?";
        private static readonly string redirectIndicator = "mobile/?u=";
        private static readonly string redirectIndicator_legacy = "iosuniversal/?u=";

        internal IntegrationURL(string url)
        {
            try
            {
                // The indicator must come after some prefix (index above zero); the text after it
                // is the wrapped link, decoded here and again before parsing.
                if (url.IndexOf(redirectIndicator, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    //from mobile
                    url = WebUtility.UrlDecode(url.Substring(url.IndexOf(redirectIndicator, StringComparison.OrdinalIgnoreCase) + redirectIndicator.Length));
                }
                else if (url.IndexOf(redirectIndicator_legacy, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    //from webupload
                    url = WebUtility.UrlDecode(url.Substring(url.IndexOf(redirectIndicator_legacy, StringComparison.OrdinalIgnoreCase) + redirectIndicator_legacy.Length));
                    // The legacy redirect carries an older link form, which is converted into
                    // integration form.
                    url = LegacyIntegrationUrlParser.IntegrationUrlForLegacyUrl(url);
                }
                if (url.StartsWith("dwmobile", StringComparison.Ordinal))
                {
                    url = "https" + url.Substring(8);
                    //from android or ios
                    if (!url.Contains(integrationLinkIndicator, StringComparison.InvariantCultureIgnoreCase))
                    {
                        url = LegacyIntegrationUrlParser.IntegrationUrlForLegacyUrl(url);
                    }
                }
                // Every route is decoded once more here, so a redirect-wrapped link is decoded
                // twice in total.
                this.ParsedUrl = DWIntegrationUrl.Parse(WebUtility.UrlDecode(url));

                if (this.Type == IntegrationURLType.NotSupported)
                {
                    // Encrypted links get their own message, and every other unsupported link gets
                    // the generic parse error.
                    string exceptionText = (this.IsEncrypted) ? StringResources.integration_url_encryption_not_supported : StringResources.integration_url_parse_error;
                    throw new IntegrationURLException(exceptionText);
                }
            }
            catch (Exception e) when (!(e is IntegrationURLException))
            {
                // Any other failure, such as a null url or a parse exception, is wrapped here; the
                // filter keeps the exception thrown above from being wrapped a second time.
                throw new IntegrationURLException(e);
            }
        }

        /// <summary>
        /// Derived from the integration type plus which identifiers are set, with checks in order,
        /// so a file cabinet GUID takes precedence over a result list GUID. Example: RESULT_VIEWER
        /// with a file cabinet GUID and doc id "5" gives ViewerFCandDocId; any combination not
        /// listed falls through to NotSupported.
        /// </summary>
        public IntegrationURLType Type
        {
            get
            {
                switch (ParsedUrl.Parameters.IntegrationType)
                {
                    case IntegrationType.RESULT_VIEWER:
                        if (FileCabinetGuid != Guid.Empty)
                        {
                            if (String.IsNullOrEmpty(this.DocId))
                            {
                                return IntegrationURLType.ViewerFC;
                            }
                            else
                            {
                                return IntegrationURLType.ViewerFCandDocId;
                            }
                        }
                        else if (ResultListGuid != Guid.Empty)
                        {
                            if (String.IsNullOrEmpty(this.DocId))
                            {
                                return IntegrationURLType.ViewerRL;
                            }
                            else
                            {
                                return IntegrationURLType.ViewerRLandDocId;
                            }
                        }
                        else
                        {
                            // Without either GUID, a viewer link is still accepted when both a
                            // tray id and a doc id are given.
                            if (!string.IsNullOrEmpty(TrayId) && !string.IsNullOrEmpty(this.DocId))
                            {
                                return IntegrationURLType.ViewerTrayAndDocId;
                            }
                        }
                        break;
                    case IntegrationType.VIEWER_AND_RESULT_LIST:
                        if (FileCabinetGuid != Guid.Empty)
                        {
                            if (!string.IsNullOrEmpty(this.DocId))
                            {
                                return IntegrationURLType.ResultListAndViewerFCandDocId;
                            }
                            else
                            {
                                return IntegrationURLType.ResultListAndViewerFC;
                            }
                        }
                        else if (ResultListGuid != Guid.Empty)
                        {
                            if (!string.IsNullOrEmpty(this.DocId))
                            {
                                return IntegrationURLType.ResultListAndViewerRLandDocId;
                            }
                            else
                            {
                                return IntegrationURLType.ResultListAndViewerRL;
                            }
                        }
                        break;
                    case IntegrationType.SEARCH:
                        if (this.SearchDialogGuid != Guid.Empty)
                        {
                            return IntegrationURLType.SearchResultListAndViewer;
                        }
                        break;
                    case IntegrationType.WORKFLOW_TASK_INFO:
                        // A single task needs both the workflow id and its instance id.
                        if (WorkflowId != Guid.Empty && WorkflowInstanceId != Guid.Empty)
                        {
                            return IntegrationURLType.WorkflowSingleTask;
                        }
                        break;
                    case IntegrationType.WORKFLOW_TASKS:
                        if (WorkflowId != Guid.Empty)
                        {
                            return IntegrationURLType.WorkflowTaskList;
                        }
                        break;
                    case IntegrationType.INFO_DIALOG:
                        // The info dialog needs a result list GUID and a document id; a file
                        // cabinet GUID does not qualify.
                        if (ResultListGuid != Guid.Empty && !string.IsNullOrEmpty(this.DocId))
                        {
                            return IntegrationURLType.InfoDialog;
                        }
                        break;
                    case IntegrationType.WEB_BASKET:
                        if (!string.IsNullOrEmpty(WebBasketId))
                        {
                            return IntegrationURLType.Basket;
                        }
                        break;
                    case IntegrationType.WORKFLOW_TASK_SENT:
                        // A sent request needs the instance and task ids; the workflow id is not
                        // checked here.
                        if (WorkflowInstanceId != Guid.Empty && WorkflowTaskId != Guid.Empty)
                        {
                            return IntegrationURLType.WorkflowSentRequest;
                        }
                        break;
                }
                return IntegrationURLType.NotSupported;
            }
        }
        public enum IntegrationURLType
        {
            ViewerFC,
            ViewerFCandDocId,
            ViewerTrayAndDocId,
            ViewerRL,
            ViewerRLandDocId,
            ResultListAndViewerRL,
            ResultListAndViewerRLandDocId,
            ResultListAndViewerFC,
            ResultListAndViewerFCandDocId,
            SearchResultListAndViewer,
            InfoDialog,
            WorkflowTaskList,
            WorkflowSingleTask,
            WorkflowSentRequest,
            Basket,
            NotSupported
        }


        /// <summary>
        /// Comes from the parse info rather than the parameters, and the constructor uses it to
        /// pick the error message.
        /// </summary>
        public bool IsEncrypted
        {
            get
            {
                return ParsedUrl.Info.IsEncrypted;
            }
        }

        public bool DisplayOneDoc
        {
            get { return ParsedUrl.Parameters.DisplayOneDoc; }
        }

        public string DocId
        {
            get { return ParsedUrl.Parameters.DocId; }
        }

        public Guid ResultListGuid
        {
            get { return ParsedUrl.Parameters.ResultListGuid; }
        }

        public Guid FileCabinetGuid
        {
            get { return ParsedUrl.Parameters.FileCabinetGuid; }
        }

        public Guid SearchDialogGuid
        {
            get { return ParsedUrl.Parameters.SearchDialogGuid; }
        }

        public List<DialogFieldValue> DialogValues
        {
            get { return ParsedUrl.Parameters.GetDialogValues();  }
        }

        public Guid WorkflowId
        {
            get { return ParsedUrl.Parameters.WorkflowId; }
        }

        public Guid WorkflowInstanceId
        {
            get { return ParsedUrl.Parameters.WorkflowInstanceId; }
        }

        public Guid WorkflowTaskId
        {
            get { return ParsedUrl.Parameters.WorkflowTaskId; }
        }

        public enum WorkflowRoleTypeEnum
        {
            User,
            Controller
        }

        public WorkflowRoleTypeEnum WorkflowRoleType
        {
            get {
                // Only the CONTROLLER role maps to Controller; every other value maps to User.
                if (ParsedUrl.Parameters.WorkflowRoleType == DocuWare.WebIntegration.WorkflowRoleType.CONTROLLER)
                    return WorkflowRoleTypeEnum.Controller;
                else
                    return WorkflowRoleTypeEnum.User; }
        }

        public string WebBasketId
        {
            get { return ParsedUrl.Parameters.WebBasketId; }
        }

        public string TrayId
        {
            // The tray id is read from the source cabinet id parameter.
            get { return ParsedUrl.Parameters.SourceCabinetId; }
        }

        public string Query
        {
            get { return this.ParsedUrl.Parameters.Query; }
        }


        public bool QueryInInvariantCulture
        {
            get { return this.ParsedUrl.Parameters.QueryInInvariantCulture; }
        }

        /// <summary>
        /// Assigned only in the constructor.
        /// </summary>
        public DWIntegrationUrl ParsedUrl { get; private set; }
    }

}
