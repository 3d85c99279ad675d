using System;

namespace EltaTia.Configrations
{
    /// <summary>
    /// Shape of config/config.json; property names are the JSON keys, so renaming one breaks
    /// reading existing files.
    /// </summary>
    public class InternalConfig
    {
        /// <summary>
        /// Lang
        /// </summary>
        public String Lang { get; set; }
        /// <summary>
        /// 自定义标题
        /// </summary>
        public string customTitle { get; set; }
        /// <summary>
        /// 产品型号
        /// </summary>
        public int ProductModel { get; set; }
        /// <summary>
        /// 是否优化部署
        /// </summary>
        public bool PriDep { get; set; }
        /// <summary>
        /// 是否保存登录信息
        /// </summary>
        public bool IsAuto { get; set; }
        /// <summary>
        /// 是否记住密码
        /// </summary>
        public bool IsPwd { get; set; }
        /// <summary>
        /// 上次登录用户名
        /// </summary>
        public string LastUser { get; set; }
        /// <summary>
        /// 上次登录方式
        /// </summary>
        public string LastLoginType { get; set; }
        /// <summary>
        /// Token
        /// </summary>
        public String Token { get; set; }
        /// <summary>
        /// 日志级别
        /// </summary>
        public int Log { get; set; }
        /// <summary>
        /// 服务域名
        /// </summary>
        public string domin { get; set; }
        /// <summary>
        /// 接口API域名
        /// </summary>
        public string apiInter { get; set; }

        /// <summary>
        /// 预留接口API域名
        /// </summary>
        public string apiInterT { get; set; }
        /// <summary>
        /// mqtt服务地址
        /// </summary>
        public string MqttUrl { get; set; }
        /// <summary>
        /// mqttHis服务地址
        /// </summary>
        public string HisUrl { get; set; }
        /// <summary>
        /// 更新服务地址
        /// </summary>
        public string updateUrl { get; set; }
        /// <summary>
        /// 数据检查间隔
        /// </summary>
        public int updateCheckTime { get; set; }
        /// <summary>
        /// api请求超时时间
        /// </summary>
        public int ApiTimeOut { get; set; }
        /// <summary>
        /// 是否展示温馨提示
        /// </summary>
        public bool InfoFlagShow { get; set; }
        /// <summary>
        /// PLC模块IP地址
        /// </summary>
        public string PLCNetAddr { get; set; }
    }
}
