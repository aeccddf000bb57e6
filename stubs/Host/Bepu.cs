// Stand-in for the physics utilities the game's aerodynamics is stored in (BepuUtilities): vectors
// of SIMD width, one panel per lane, and a buffer handing out references to its elements.
using System.Numerics;
using System.Runtime.CompilerServices;

namespace BepuUtilities
{
    /// <summary>Vector<float>.Count three-vectors, one per slot, stored component-wise.</summary>
    public struct Vector3Wide
    {
        public Vector<float> X;
        public Vector<float> Y;
        public Vector<float> Z;

        public static void ReadSlot(ref Vector3Wide wide, int slotIndex, out Vector3 narrow) =>
            narrow = new Vector3(wide.X[slotIndex], wide.Y[slotIndex], wide.Z[slotIndex]);

        public static void WriteSlot(Vector3 narrow, int slotIndex, ref Vector3Wide wide)
        {
            Lane(ref wide.X, slotIndex) = narrow.X;
            Lane(ref wide.Y, slotIndex) = narrow.Y;
            Lane(ref wide.Z, slotIndex) = narrow.Z;
        }

        private static ref float Lane(ref Vector<float> v, int slot) =>
            ref Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref v), slot);
    }
}

namespace BepuUtilities.Memory
{
    /// <summary>A fixed-length run of elements; a copy of the buffer refers to the same elements.</summary>
    public readonly struct Buffer<T>
    {
        private readonly T[] _items;

        public Buffer(int length) => _items = new T[length];

        public int Length => _items.Length;

        public ref T this[int index] => ref _items[index];
    }
}
