// Unity.Collections stand-in: the allocator kinds that buffers name. A plain stand-in, not Unity's library.
namespace Unity.Collections
{
    /// <summary>Where a native buffer would live; the stand-in keeps every buffer on the managed heap.</summary>
    public enum Allocator { Temp = 2 }
}
