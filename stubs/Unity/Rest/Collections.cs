// Stand-in for Unity.Collections: the allocator labels the network buffers are created with.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}
