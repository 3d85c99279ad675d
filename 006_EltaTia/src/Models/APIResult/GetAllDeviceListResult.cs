/*
 * Describes one page of a device list as Newtonsoft.Json reads it. The top level holds paging
 * counters and flags, and the devices arrive as ListClass entries in List. Each property is bound
 * to its JSON key by an attribute, so renaming a C# property keeps the mapping, while editing a
 * key string breaks it. Nothing here computes or checks the paging values; they are kept exactly
 * as sent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EltaTia.Models.APIResult
{
    public class GetAllDeviceListResult
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("list")]
        public List<ListClass> List { get; set; }

        [JsonProperty("pageNum")]
        public int PageNum { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("startRow")]
        public int StartRow { get; set; }

        [JsonProperty("endRow")]
        public int EndRow { get; set; }

        [JsonProperty("pages")]
        public int Pages { get; set; }

        [JsonProperty("prePage")]
        public int PrePage { get; set; }

        [JsonProperty("nextPage")]
        public int NextPage { get; set; }

        [JsonProperty("isFirstPage")]
        public bool IsFirstPage { get; set; }

        [JsonProperty("isLastPage")]
        public bool IsLastPage { get; set; }

        [JsonProperty("hasPreviousPage")]
        public bool HasPreviousPage { get; set; }

        [JsonProperty("hasNextPage")]
        public bool HasNextPage { get; set; }

        [JsonProperty("navigatePages")]
        public int NavigatePages { get; set; }

        /// <summary>
        /// The element type is object, so each page number keeps whatever runtime type Json.NET
        /// picks for the JSON token rather than being converted to int.
        /// </summary>
        [JsonProperty("navigatepageNums")]
        public List<object> NavigatepageNums { get; set; }

        [JsonProperty("navigateFirstPage")]
        public int NavigateFirstPage { get; set; }

        [JsonProperty("navigateLastPage")]
        public int NavigateLastPage { get; set; }

        [JsonProperty("lastPage")]
        public int LastPage { get; set; }

        [JsonProperty("firstPage")]
        public int FirstPage { get; set; }

        /// <summary>
        /// One device in the page. Flags such as IsOldDevice and IsBindAlarmConfig stay as the raw
        /// ints from the JSON and are not turned into bools, while SmokeProtocolDevice is read as a
        /// real bool.
        /// </summary>
        public class ListClass
        {
            [JsonProperty("devid")]
            public string Devid { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("createTime")]
            public int CreateTime { get; set; }

            [JsonProperty("groupId")]
            public int GroupId { get; set; }

            [JsonProperty("isOldDevice")]
            public int IsOldDevice { get; set; }

            [JsonProperty("isBindAlarmConfig")]
            public int IsBindAlarmConfig { get; set; }

            [JsonProperty("smokeProtocolDevice")]
            public bool SmokeProtocolDevice { get; set; }

            [JsonProperty("onlineStatus")]
            public int OnlineStatus { get; set; }
        }
    }
}
