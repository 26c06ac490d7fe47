/*
 * Holds compile-time string constants: URI scheme names, link host names, and key names for
 * account, dialog, document, workflow, file cabinet, integration, stamp, decision, upload, error,
 * encryption and OpenID values. Because they are const fields, each value is copied into every
 * assembly that compiles against it, so a changed value only takes effect once those assemblies
 * are rebuilt.
 */
using Android.Content;

namespace Mobile4.Droid.Util
{
    public static class Constants
    {
        /// <summary>
        /// Scheme names are stored without a "://" separator; the second is a custom app scheme
        /// rather than a web scheme.
        /// </summary>
        public const string HttpsScheme = "https";
        public const string DocuWareCustomScheme = "dwmobile";

        /// <summary>
        /// Host name strings; the first begins with a "*." label, which no real host name equals
        /// exactly.
        /// </summary>
        public const string IntegrationLinkHost = "*.cloud-host.example";
        public const string LegacyIntegrationLinkHost = "mobile-link.example";

        //Store
        public const string Server_Url_Key = "Server_Url";
        /// <summary>
        /// Most key values are the constant name without its _Key suffix, as Server_Url_Key holds
        /// "Server_Url"; code that uses a key sees only the value, never the name.
        /// </summary>
        public const string Organization_Name_Key = "Organization_Name";
        public const string Username_Key = "Username";
        public const string Access_Token_Key = "Access_Token";
        public const string Access_Token_Expiration_Date_Time_Key = "Access_Token_Expiration_Date_Time";
        /// <summary>
        /// A prefix rather than a whole key, ending in an underscore.
        /// </summary>
        public const string Existing_Account_Prefix = "Existing_Account_";
        public const string Identity_Server_Url_Key = "Identity_Server_Url";
        public const string Organization_Id_Key = "Organization_Id";
        public const string Is_Certificate_Self_Signed_Key = "Is_Certificate_Self_Signed";
        public const string Is_Qr_Code_Used_Key = "Is_Qr_Code_Used";
        public const string Dialog_Key = "Dialog";
        public const string Dialog_Id_Key = "Dialog_Id";
        public const string Dialog_Index_Key = "Dialog_Index";
        public const string Drawer_Preference_Key = "Drawer_Preference";
        public const string Document_Index_Key = "Document_Index";
        public const string Document_Title_Key = "Document_Title";
        public const string Document_Id_Key = "Document_Id";
        public const string Workflow_Key = "Workflow";
        public const string Workflow_Id_Key = "Workflow_Id";
        public const string Workflow_Instance_Id_Key = "Workflow_Instance_Id";
        public const string Workflow_Task_Id_Key = "Workflow_Task_Id";
        public const string FileCabinet_Key = "FileCabinet";
        public const string FileCabinet_Id_Key = "FileCabinet_Id";

        /// <summary>
        /// Values here do not always mirror the names: IntegrationViewerKey keeps "Key" in its
        /// value, and IsIntegrationQueryInInvariantCulture_Key leaves out "Is".
        /// </summary>
        public const string IntegrationViewerKey = "IntegrationViewerKey";
        public const string IntegrationViewerFileCabinet_Key = "IntegrationViewerFileCabinet";
        public const string IntegrationResultListAndViewer_Key = "IntegrationResultListAndViewer";
        public const string IntegrationDisplayOneDoc_Key = "IntegrationDisplayOneDoc";
        public const string IntegrationQuery_Key = "IntegrationQuery";
        public const string IntegrationSearchDialogGuid_Key = "IntegrationSearchDialogGuid";
        public const string IsIntegrationQueryInInvariantCulture_Key = "IntegrationQueryInInvariantCulture";

        public const string Stamp_Key = "Stamp";
        public const string Stamp_Id_Key = "Stamp_Id";

        public const string Decision_Key = "Decision";
        public const string Decision_Id_Key = "Decision_Id";

        public const string Activity_Origin_Key = "Activity_Origin";
        public const string Device_UUID_Key = "Device_ÚUID";

        public const string Store_Key = "Store";

        public const string Upload_Key = "Upload";
        /// <summary>
        /// Upload_Errors_Key and Upload_Errors_401_Key hold singular "Upload_Error" values.
        /// </summary>
        public const string Upload_Errors_Key = "Upload_Error";
        public const string Upload_Status_Key = "Upload_Status";
        public const string Upload_Dialog_Key = "Upload_Dialog";
        public const string Upload_Notification_Key = "Upload_Notification";
        public const string Upload_Errors_401_Key = "Upload_Error_401";

        //Error codes
        public const string Error_404_Key = "Error_404";

        //Shared Preferences
        //General
        public const string Encrypt_Update_Key = "Encrypt_Update_Key";

        public const string OpenID_Error_Key = "OpenID_Error";
        public const string OpenID_Token_Key = "OpenID_Token";
        public const string OpenID_Token_Exp_Key = "OpenID_Token_Exp";
    }
}
