/*
 * Starts the engine's medium system with a language code, throwing AuthorScriptException on
 * failure, and releases it again.
 */
namespace melvimex.BDWriter
{
    public static class Engine
    {
        public static void initialize(string lang_code)
        {
            Module1.ThrowIfFailed(engine.init_medium_system(lang_code));
        }

        public static void uninitialize()
        {
            engine.release_medium_system();
        }
    }
}
