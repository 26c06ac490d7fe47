// Stands in for the organization objects of the server client library: the organization with its
// relations (file cabinets, dialogs, workflows, user info, groups, roles, substitution and select lists).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Services.Http;

namespace DocuWare.Platform.ServerClient
{
    /// <summary>
    /// Plain data classes stand in for the organization, its link list, user and licence info,
    /// groups with their users, roles, substitution lists with their rules, and select lists with
    /// value queries and results. Organization, Group, SubstitutionList and SelectListInfo each
    /// hold an internal Conn field that must be set from outside. Their relation methods pass
    /// Rel.Run that Conn and a lambda naming one operation, keyed by the object's Id or Guid where
    /// one is needed. The organization is the entry point that leads to the other lists.
    /// </summary>
    public class Organizations
    {
        public List<Organization> Organization { get; set; } = new List<Organization>();
    }

    public class Link
    {
        public string rel { get; set; }

        public string href { get; set; }
    }

    public class Organization
    {
        internal ServiceConnection Conn;

        public string Id { get; set; }

        public string Name { get; set; }

        public List<Link> Links { get; set; } = new List<Link>();

        public Task<DeserializedHttpResponse<FileCabinets>> GetFileCabinetsFromFilecabinetsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetFileCabinets());
        }

        public Task<DeserializedHttpResponse<DialogInfos>> GetDialogInfosFromDialogsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetDialogInfos());
        }

        public Task<DeserializedHttpResponse<DocuWare.Platform.Bpw.Schemas.BpwService>> GetBpwServiceFromBpwServiceRelationNewAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetBpwService());
        }

        public Task<DeserializedHttpResponse<Workflows>> GetWorkflowsFromWorkflowsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetWorkflows());
        }

        public Task<DeserializedHttpResponse<WorkflowRequests>> GetWorkflowRequestsFromWorkflowRequestsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetWorkflowRequests());
        }

        public Task<DeserializedHttpResponse<UserInfo>> GetUserInfoFromUserInfoRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetUserInfo());
        }

        public Task<DeserializedHttpResponse<Groups>> GetGroupsFromGroupsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetGroups());
        }

        public Task<DeserializedHttpResponse<Roles>> GetRolesFromRolesRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetRoles());
        }

        public Task<DeserializedHttpResponse<SubstitutionLists>> GetSubstitutionListsFromSubstitutionListsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetSubstitutionLists());
        }

        public Task<DeserializedHttpResponse<SelectListInfos>> GetSelectListInfosFromSelectListInfosRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetSelectListInfos());
        }
    }

    public class UserInfo
    {
        public UserInfoUser User { get; set; }

        public LoginInfo LoginInfo { get; set; }
    }

    public class UserInfoUser
    {
        public string Name { get; set; }
    }

    public class LoginInfo
    {
        public DWProductTypes BookedLicense { get; set; }
    }

    public class Groups
    {
        public List<Group> Item { get; set; } = new List<Group>();
    }

    public class Group
    {
        internal ServiceConnection Conn;

        public string Id { get; set; }

        public string Name { get; set; }

        public Task<DeserializedHttpResponse<Users>> GetUsersFromUsersRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetGroupUsers(Id));
        }
    }

    public class Users
    {
        public List<User> User { get; set; } = new List<User>();
    }

    public class User
    {
        public string Name { get; set; }
    }

    public class Roles
    {
        public List<Role> Item { get; set; } = new List<Role>();
    }

    public class Role
    {
        public string Name { get; set; }
    }

    public class SubstitutionLists
    {
        public List<SubstitutionList> Item { get; set; } = new List<SubstitutionList>();
    }

    public class SubstitutionList
    {
        internal ServiceConnection Conn;

        public string Guid { get; set; }

        public string Name { get; set; }

        public Task<DeserializedHttpResponse<SubstitutionRules>> GetSubstitutionRulesFromSubstitutionRulesRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetSubstitutionRules(Guid));
        }
    }

    public class SubstitutionRules
    {
        public List<SubstitutionRule> Item { get; set; } = new List<SubstitutionRule>();
    }

    public class SubstitutionRule
    {
        public string Name { get; set; }
    }

    public class SelectListInfos
    {
        public List<SelectListInfo> SelectLists { get; set; } = new List<SelectListInfo>();
    }

    public class SelectListInfo
    {
        internal ServiceConnection Conn;

        public string Guid { get; set; }

        public string Name { get; set; }

        public Task<DeserializedHttpResponse<SelectListValuesResult>> PostToValuesRelationForSelectListValuesResultAsync(CancellationToken cancellationToken, SelectListValuesQuery query)
        {
            return Rel.Run(Conn, s => s.GetSelectListValues(Guid, query));
        }
    }

    public class SelectListValuesQuery
    {
        public int Count { get; set; }

        public int Start { get; set; }

        public string ValuePrefix { get; set; }

        public string ReturnType { get; set; }
    }

    public class SelectListValuesResult
    {
        public SingleColumnSelectListValues SingleColumn { get; set; }
    }

    public class SingleColumnSelectListValues
    {
        public List<TypedItem> TypedValue { get; set; } = new List<TypedItem>();

        public List<string> Value { get; set; } = new List<string>();
    }

    public class TypedItem
    {
        public object Item { get; set; }
    }
}
