namespace Updater
{
    /// <summary>
    /// One file of the update list: name without extension, extension without the dot, and the
    /// Base64 MD5 of its content.
    /// </summary>
    public class FileDetail
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string CheckSum { get; set; }
    }
}
