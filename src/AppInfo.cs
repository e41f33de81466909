namespace LiteGet
{
    /// <summary>One entry of the language picker: its code, how it names itself, and its writing direction.</summary>
    internal sealed class LangDef
    {
        public readonly string Code;
        public readonly string Native;
        public readonly bool Rtl;

        public LangDef(string code, string native, bool rtl)
        {
            Code = code;
            Native = native;
            Rtl = rtl;
        }
    }

    internal static class AppInfo
    {
        // 版本号：版本检查按它和服务端的最低支持版本比较
        public const string Number = "1.2.8";

        // Read on every use, so a language switch shows the new wording at once.
        public static string Tagline { get { return Lang.T("批量文件下载器"); } }
    }
}
