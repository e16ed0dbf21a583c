using System.Web.Script.Serialization;

namespace GameFix.Core
{
    public class UpdateInfo
    {
        public string version;       // 远端最新版本, 如 2.0.1
        public string url;           // 下载直链
        public string page;          // 说明页
        public string notes;         // 更新说明
        public long size;            // 字节
        public string sha256;        // 完整性校验值 (必需)
        public bool force;
    }
}
