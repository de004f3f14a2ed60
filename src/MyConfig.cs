/*
 * Holds the app's static settings (channel, version, brand, update options and two built-in rule
 * partitions) and reads and writes the local line-list file. Brand and file name come from
 * AccelConfig. Both file helpers use the same path, "temp/" plus LINE_TXT_NAME, resolved through
 * FilesHelper. This lets a line list saved by one window be read back later as a cached copy.
 */
using System;
using System.Web;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio
{
    /// <summary>
    /// APP运行相关配置
    /// </summary>
    public class MyConfig
    {
        // 企业版：客户端在这里修改 app渠道和版本，
        public static readonly string APP_CHANNEL = "garberio";
        public static readonly string APP_VERSION_CODE = "1.0.0";
        /// <summary>
        /// Taken from AccelConfig so that every request sends the same brand as that library.
        /// </summary>
        public static readonly string APP_BRAND = AccelConfig.APP_BRAND;

        // 线路本地文件名：线路根据全系统唯一的字段 line_id 判断线路是否相同
        public static readonly string LINE_TXT_NAME = AccelConfig.LINE_TXT_NAME;

        // 检查更新
        public static readonly bool NEED_CHECK_UPDATE = true; // 是否需要检查更新
        public static readonly string DOWNLOAD_URL_MODE = "all"; // 静默更新方式：all=全部是合并镜像更新,diff=部分文件更新
        public static readonly bool APP_CLEAR_PATCH = true; // 静默更新后是否需要检查并清除补丁包
        public static readonly string ERROR_REPORT_DIR = "http://reports.example/error";//错误日志上报

        public static readonly bool ENABLE_RULE_LIST = false; // 自定义规则是否开启
        public static readonly RulePartition[] INITIAL_LIST =  //内置规则分区 
        {
            new RulePartition { Key = "白名单", Text = "未代理的网段" },
            new RulePartition { Key = "黑名单", Text = "被代理的网段" }
        };
        /// <summary>
        /// Returns an empty string when the file is missing, so callers test for empty rather than
        /// catch a missing-file error; existing content is trimmed.
        /// </summary>
        public static string ReadLineFromTxt()
        {
            string txt_source = string.Empty;
            if (FilesHelper.IsExistFile(FilesHelper.ResolvePath("temp/" + LINE_TXT_NAME)))
            {
                txt_source = FilesHelper.ReadFromFile(FilesHelper.ResolvePath("temp/" + LINE_TXT_NAME)).Trim();
            }
            return txt_source;
        }

        /// <summary>
        /// Writes to the same resolved path that ReadLineFromTxt reads.
        /// </summary>
        public static void SaveLineToTxt(string source)
        {
            FilesHelper.WriteToFile(FilesHelper.ResolvePath("temp/" + MyConfig.LINE_TXT_NAME), source);
        }
    }
}
