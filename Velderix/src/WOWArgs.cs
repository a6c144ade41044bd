/*
 * Carries the word and language that OnWOWSearch raises through WOWSearch.
 */
namespace Velderix
{
    public class WOWArgs
    {
        public string Word { get; set; }

        public string Lang { get; set; }
    }
}
