/*
 * The program's debug helpers as the DVD writer calls them: a trace line and an assertion.
 */
namespace melvimex
{
    internal static class Debug
    {
        public static void Print(string message)
        {
            System.Diagnostics.Debug.Print(message);
        }

        public static void DebugAssert(bool condition)
        {
            System.Diagnostics.Debug.Assert(condition);
        }
    }
}
