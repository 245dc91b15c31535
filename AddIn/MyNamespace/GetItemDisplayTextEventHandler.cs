/*
 * Lets handlers replace the text shown for a lookup item. DisplayText is writable, while Item is
 * read-only.
 */
namespace MyNamespace
{
    public delegate void GetItemDisplayTextEventHandler(object sender, GetItemDisplayTextEventArgs e);

    public class GetItemDisplayTextEventArgs
    {
        public readonly object Item;
        public string DisplayText;

        public GetItemDisplayTextEventArgs(object item, string displayText)
        {
            Item = item;
            DisplayText = displayText;
        }
    }
}
