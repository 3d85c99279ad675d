/*
 * Flattens the group hierarchy inside each project of a project listing, and describes the JSON
 * for the project tree and for device group lists. MergeGroupToList walks each project's nested
 * groups with an explicit stack, links each child to its parent and replaces GroupList with the
 * flat array, mutating and returning the same result object. Every walks a GetAllProjectsTree
 * depth-first and applies a callback to each descendant node.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyroTo.Utils;

namespace CyroTo.Models.APIResult
{
    public static class GetAllProjectsResultExtension
    {
        /// <summary>
        /// 将分组信息展开为线性结构示
        /// </summary>
        /// <param name="api"></param>
        /// <returns></returns>
        public static GetAllProjectsResult MergeGroupToList(this GetAllProjectsResult api)
        {
            // Order comes from the stack: with top-level [A, B] and A holding A1, B is popped
            // first, then A (pushing A1), then A1, giving [B, A, A1]. Only children get Parent set
            // here; top-level groups keep theirs, and Childrens lists stay in place, so GroupList
            // should hold only top-level groups when this runs.
            Group[] _MegrgeGroup(Project p)
            {
                if (p is null) throw new ArgumentNullException(nameof(p));
                List<Group> result = new List<Group>();
                Stack<Group> stack1 = new Stack<Group>();
                // The trailing Count() enumerates what ForEach returns, and its value is
                // discarded.
                _ = p.GroupList.ForEach(n => stack1.Push(n)).Count();
                while (stack1.Any())
                {
                    var item = stack1.Pop();
                    if (item.Childrens.Any())
                    {
                        _ = item.Childrens.ForEach(n =>
                        {
                            n.Parent = item;
                            stack1.Push(n);
                        }).Count();
                    }
                    result.Add(item);
                }
                return result.ToArray();
            }
            foreach (var i in api.List)
            {
                i.GroupList = _MegrgeGroup(i);
            }
            return api;
        }
    }
    public class GetAllProjectsTree
    {
        /// <summary>
        /// 分组ID
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// 父ID
        /// </summary>
        [JsonProperty("parentId")]
        public long? ParentId { get; set; }

        /// <summary>
        /// 子分组
        /// </summary>
        [JsonProperty("children")]
        public GetAllProjectsTree[] Children { get; set; }

        /// <summary>
        /// children数量
        /// </summary>
        [JsonProperty("childrenCount")]
        public long ChildrenCount { get; set; }

        /// <summary>
        /// 项目名称
        /// </summary>
        [JsonProperty("projectName")]
        public string ProjectName { get; set; }

        /// <summary>
        /// 项目创建着
        /// </summary>
        [JsonProperty("ownerUid")]
        public long OwnerUid { get; set; }

        /// <summary>
        /// 结点等级
        /// </summary>
        [JsonProperty("level")]
        public long Level { get; set; }
    }
    public static class GetAllProjectsTreeExtension
    {
        /// <summary>
        /// Visits the descendants of tree, not tree itself, depth-first in pre-order: a root with
        /// children A (holding A1) and B calls action on A, A1, then B.
        /// </summary>
        public static void Every(this GetAllProjectsTree tree, Action<GetAllProjectsTree> action)
        {
            // 无子节点退出
            if (tree.Children.NullOrEmpty()) return;

            foreach (var i in tree.Children)
            {
                // 对指定节点调用操作
                action(i);
                // 仍有子节点？递归
                if (!i.Children.NullOrEmpty())
                {
                    Every(i, action);
                }
            }
        }
    }
    public class GetDevGroupsResult
    {
        /// <summary>
        /// 分组列表
        /// </summary>
        [JsonProperty("groupList")]
        public GroupList[] GroupList { get; set; }
    }
    public class GroupList
    {
        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// project id
        /// </summary>
        [JsonProperty("projectId")]
        public long ProjectId { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }
    }
}
