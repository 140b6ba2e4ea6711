using System.Collections.Generic;

namespace Updater
{
    /// <summary>
    /// The update list read from the udp file.
    /// </summary>
    public class Udp
    {
        public string ReleaseDate { get; set; }

        public List<FileDetail> Files { get; set; }
    }
}
