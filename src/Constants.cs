namespace Scriptorium
{
    // Characters and literals that JsonParser and JsonWriter read and write.
    internal static class Constants
    {
        internal const char Backspace = '\b';
        internal const char Tab = '\t';
        internal const char NewLine = '\n';
        internal const char FormFeed = '\f';
        internal const char Return = '\r';
        internal const string Null = "null";
    }
}
