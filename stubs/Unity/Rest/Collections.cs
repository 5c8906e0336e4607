// Stand-in for Unity.Collections: the allocator labels the network buffers are created with.
namespace Unity.Collections
{
    public enum Allocator
    {
        None = 1,
        Temp = 2,
    }
}
