/*
 * Describes a file by path, last-modified time, size and file guid; it is the payload of open
 * acknowledgements.
 */
using System;

namespace ZalleZo.LocalApp.Models
{
    public class GSFile
    {
        public string Path { get; set; }
        public DateTime LastModified { get; set; }
        public long Size { get; set; }
        public string FileGuid { get; set; }
    }
}
