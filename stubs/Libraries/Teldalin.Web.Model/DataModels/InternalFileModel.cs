// Stand-in for the outside library Teldalin.Web.Model: a stored media file row, and the feed's
// view of a file with its source and destination paths.
using System;

namespace Teldalin.Web.Model.DataModels
{
    public class InternalFileModel
    {
        public int ID { get; set; }
        public int PropId { get; set; }
        public string Url { get; set; } = "";
        public ExternalFileType FileType { get; set; }
        public int Index { get; set; }
        public string Caption { get; set; } = "";
        public DateTime Updated { get; set; }
        public int Scale { get; set; }
        public int Crc32 { get; set; }
        public DateTime? MediaUpdated { get; set; }
        public string Sha1 { get; set; }
        public int? Height { get; set; }
        public int? Width { get; set; }
        public string StorageUrl { get; set; }
        public string OriginalFileName { get; set; }
        public long? Bytes { get; set; }

        /// <summary>
        /// Compares the columns that an update of a file row writes.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as InternalFileModel;
            return other != null && Index == other.Index && FileType == other.FileType && Caption == other.Caption;
        }

        public override int GetHashCode()
        {
            return Index ^ (int)FileType;
        }
    }

    public class ExternalFileModel : InternalFileModel
    {
        public string Name { get; set; } = "";
        public string SourceFile { get; set; } = "";
        public string DestinationFile { get; set; } = "";
        public string RelativePath { get; set; } = "";
    }
}
