/*
 * Tree node with parent and child links, an id, a depth and optional metadata from which it takes
 * its name.
 */
using System.Collections.Generic;

namespace App.Headers
{
    public class CatalogNode
    {

        public readonly List<CatalogNode> Children = new List<CatalogNode>();

        public long Id;

        public int Depth;
        public EntryMetadata Metadata;

        public string ResolveName()
        {
            EntryMetadata fileRecord = Metadata;
            if (fileRecord != null && fileRecord.Name != null)
            {
                return fileRecord.Name;
            }
            // With no metadata, or metadata whose name is null, the id is wrapped between two
            // message strings instead.
            return Framework.Messages.hX() + Id + Framework.Messages.hx();
        }
        public CatalogNode Parent;
    }
}
