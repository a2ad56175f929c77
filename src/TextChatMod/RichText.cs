/*
 * Makes player text safe to place inside the log's rich-text line. A zero-width space after each
 * "<" keeps a typed tag such as "<color=red>" or "</color>" from being read as markup, while the
 * text still shows as typed.
 */
namespace TextChatMod
{
    internal static class RichText
    {
        public static string Escape(string text)
        {
            return text.Replace("<", "<\u200B");
        }
    }
}
