namespace melvimex.BDWriter
{
    public static class Engine
    {
        public static void uninitialize()
        {
            engine.release_medium_system();
        }
    }
}
