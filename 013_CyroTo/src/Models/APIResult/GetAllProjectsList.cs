/*
 * Gives the JSON shape of a project-list reply: a page of projects with a total, where each
 * project holds a tree of groups nested through their children.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// Data of /fenrinixCloud/projectInfo/queryProjectList for the paged project queries.
    /// </summary>
    public class GetAllProjectsResult
    {
        /// <summary>
        /// With NullValueHandling.Ignore a JSON null leaves the empty-array default in place, so
        /// callers can enumerate without null checks; GroupList and Childrens work the same way.
        /// </summary>
        [JsonProperty("list", NullValueHandling = NullValueHandling.Ignore)]
        public Project[] List { get; set; } = Array.Empty<Project>();

        [JsonProperty("total")]
        public long Total { get; set; }
    }

    public class Project
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("projectName")]
        public string ProjectName { get; set; }

        [JsonProperty("groupList", NullValueHandling = NullValueHandling.Ignore)]
        public Group[] GroupList { get; set; } = Array.Empty<Group>();
    }

    public class Group
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// ParentId names the parent group by Id; the Parent object below stays null after
        /// deserialization until it is set.
        /// </summary>
        [JsonProperty("parentId")]
        public long ParentId { get; set; }

        [JsonProperty("projectId")]
        public long ProjectId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("children", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<Group> Childrens { get; set; } = Array.Empty<Group>();

        /// <summary>
        /// Set by MergeGroupToList.
        /// </summary>
        [JsonIgnore]
        public Group Parent { get; set; }
    }
}
