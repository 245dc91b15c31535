/*
 * Holds the load plan text that queries hand to the data storage; a null plan means no text.
 */
namespace Sydaza.ObnoDex
{
    public class ObnoDexLoadPlan
    {
        public readonly string Text;

        public ObnoDexLoadPlan(string text)
        {
            Text = text;
        }
    }
}
