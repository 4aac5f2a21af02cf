// Stand-in for the interop layer between the plug-in and the game's native objects (Il2CppInterop):
// each game object owns a small native memory block, so raw reads at an offset work as in the game.
using System.Collections;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private const int BlockSize = 64;

        /// <summary>The object's native block (zeroed; freed with the object).</summary>
        public IntPtr Pointer { get; }

        protected Il2CppObjectBase()
        {
            Pointer = Marshal.AllocHGlobal(BlockSize);
            for (int i = 0; i < BlockSize; i += 4) Marshal.WriteInt32(Pointer, i, 0);
        }

        ~Il2CppObjectBase() => Marshal.FreeHGlobal(Pointer);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of plain values, built from a managed one.</summary>
    public class Il2CppStructArray<T>(T[] items) : IEnumerable<T> where T : unmanaged
    {
        private readonly T[] _items = (T[])items.Clone();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
