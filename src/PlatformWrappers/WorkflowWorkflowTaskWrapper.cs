using System.Collections.Generic;
using DocuWare.WebIntegration;
using DocuWare.Platform.ServerClient;
using Newtonsoft.Json;
using Realms;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Persisted by Realm for offline use.
    /// </summary>
    public class WorkflowWorkflowTaskWrapper : RealmObject
    {

        #region properties

        /***
         * We save this as an int because this is an enum and when creating the object is ignored, this way the type is right when
         * it needs to get passed back to the API.
         ***/
        public int ActivityType { get; set; }
        /// <summary>
        /// Realm requires list properties to be getter-only and supplies the list itself, so add
        /// items to it instead of assigning one.
        /// </summary>
        public IList<WorkflowColumnValueWrapper> ColumnValues { get; }

        #endregion
    }
}
