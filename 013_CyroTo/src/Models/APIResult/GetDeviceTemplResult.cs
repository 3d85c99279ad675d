/*
 * Reply listing device templates: Newtonsoft.Json binds list to TemplateList entries, each an id
 * with a template name, and total to Total, read as its own field rather than counted from the
 * array.
 */
using Newtonsoft.Json;

namespace CyroTo.Models.APIResult
{
    public class GetDeviceTemplResult
    {
        /// <summary>
        /// 列表
        /// </summary>
        [JsonProperty("list")]
        public TemplateList[] List { get; set; }

        /// <summary>
        /// 总数
        /// </summary>
        [JsonProperty("total")]
        public long Total { get; set; }
    }
    public class TemplateList
    {
        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// 模板名称
        /// </summary>
        [JsonProperty("templateName")]
        public string TemplateName { get; set; }
    }

}
