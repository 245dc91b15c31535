/*
 * An ArrayList of BrokenLink entries with a typed indexer for reading; Add still accepts any
 * object.
 */
using System.Collections;

namespace Sydaza.ObnoDex.Management
{
    public class BrokenLinkList: ArrayList
    {
        public BrokenLinkList()
        {
        }

        new public BrokenLink this[int index]
        {
            get { return (BrokenLink)base[index]; }
        }


    }
}
