namespace Mobile4.Droid.Share
{
    /// <summary>
    /// Puts a file size into a coarse class for the upload analytics event.
    /// </summary>
    public static class FileSizeExtension
    {
        private const long MB = 1024 * 1024;

        public static string SizeClass(this long bytes)
        {
            if (bytes < MB)
            {
                return "< 1 MB";
            }
            if (bytes < 5 * MB)
            {
                return "1-5 MB";
            }
            if (bytes < 10 * MB)
            {
                return "5-10 MB";
            }
            if (bytes < 50 * MB)
            {
                return "10-50 MB";
            }
            if (bytes < 100 * MB)
            {
                return "50-100 MB";
            }
            return ">= 100 MB";
        }
    }
}
