/*
 * Holds one listed blob's name, last-modified time (null when unknown) and size.
 */
using System;

namespace Eltelix.Azure.StorageExplorer.Model
{
    public class BlobInfo
    {
        public string Name { get; set; }
        public DateTimeOffset? DateModified { get; set; }
        public long Size { get; set; }
    }
}
