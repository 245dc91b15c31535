/*
 * Describes one row whose link column refers to no existing record, along with the association it
 * was checked under.
 */
using Sydaza.ObnoDex.Runtime;
using Sydaza.InDbs;

namespace Sydaza.ObnoDex.Management
{
    public class BrokenLink
    {
        public readonly string Id;
        public readonly MetadataAssociation Association;
        /// <summary>
        /// Null when the row's selector value matches none of the association's refs.
        /// </summary>
        public readonly MetadataClass RefClass;
        public readonly string RefId;


        public BrokenLink(string id, MetadataAssociation association, MetadataClass refClass, string refId)
        {
            this.Id = id;
            this.Association = association;
            this.RefClass = refClass;
            this.RefId = refId;
        }


    }
}
