/// <summary>
/// Static writable string fields: Empty, taken from the nested holder, and Null.
/// </summary>
struct StringConstants
{
    public static string Empty = StringConstants.EmptyStringHolder.Value;

    public static string Null = null;

    public struct EmptyStringHolder
    {
        public static readonly string Value = "";
    }
}
