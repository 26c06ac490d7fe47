/*
 * Describes a dialog through its display name, its field list, an extended type and a backing
 * Realm object.
 */
using DocuWare.Platform.ServerClient;
using Realms;
using System.Collections.Generic;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Unknown is first, so an unset ExtendedDialogTypes value reads as Unknown.
    /// </summary>
    public enum ExtendedDialogTypes
    {
        Unknown,
        Search,
        Store,
        ResultList,
        ResultTree,
        InfoDialog,
        TaskList,
        Stamp,
        Decision
    }

    public interface IDialog
    {
        string DisplayName { get; set; }

        IList<IDialogField> Fields { get; }
        ExtendedDialogTypes DialogType { get; }

        RealmObject RealmObject { get; }



    }
}
