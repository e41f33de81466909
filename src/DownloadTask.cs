namespace LiteGet
{
    /// <summary>
    /// One link of a batch. The engine (Downloader) fills the fields from its worker threads; the
    /// window only reads them when it paints.
    /// </summary>
    internal sealed class DownloadTask
    {
        public string Url = string.Empty;
        // 清单里 B 列的新名字；空 = 按服务器 / 链接取名
        public string NewName = string.Empty;
        // 1-based place in its batch, for the 序号 naming modes
        public int Index;
        public string Title = string.Empty;
        public string FilePath = string.Empty;
        public volatile DlState State = DlState.Pending;
        public long Received;
        // 0 or below = unknown
        public long Total;
        // bytes per second
        public double Speed;
        public string Error = string.Empty;
        public int Attempt;
        public bool Removed;

        public DownloadTask(string url, string newName)
        {
            Url = url ?? string.Empty;
            NewName = newName ?? string.Empty;
            Title = Url;
        }
    }
}
