namespace RevelService
{
    public class DownloadItem
    {
    }

    public class Downloader
    {
    }
}
