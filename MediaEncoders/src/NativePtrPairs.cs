/// <summary>
/// Declares three internal structs, each with a static unsafe method that takes a target pointer
/// and a source pointer of its own type.
/// </summary>
internal struct NativePtrPairA
{
    public static unsafe void Assign(NativePtrPairA* target, NativePtrPairA* source)
    {
    }
}

internal struct NativePtrPairB
{
    public static unsafe void Transfer(NativePtrPairB* target, NativePtrPairB* source)
    {
    }
}

internal struct NativePtrPairC
{
    public static unsafe void Exchange(NativePtrPairC* target, NativePtrPairC* source)
    {
    }
}
