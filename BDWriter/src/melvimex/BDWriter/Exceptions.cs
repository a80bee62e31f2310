/*
 * Defines the concrete writer exceptions: one that builds its message from an engine error code
 * and object, and device errors with fixed messages for write-protected, incompatible or absent
 * media.
 */
namespace melvimex.BDWriter
{
    public class AuthorScriptException : BDWriterException
    {
        public unsafe AuthorScriptException(int error, cs_object* obj)
        : base(Common.convert(error, obj))
        {
            // Only error code 33 sets IsCancelled, so callers can tell that case apart from other
            // failures.
            IsCancelled = (33 == error);
        }
    }

    public class DeviceError : BDWriterException
    {
        public DeviceError(string msg) : base(msg) { }
    }

    public sealed class MediaWriteProtected : DeviceError
    {
        public MediaWriteProtected() : base("Media write protected") { }
    }

    public sealed class MediaIncompatible : DeviceError
    {
        public MediaIncompatible() : base("Media incompatible") { }
    }

    public sealed class MediaNotPresent : DeviceError
    {
        public MediaNotPresent() : base("Media not present") { }
    }

}
