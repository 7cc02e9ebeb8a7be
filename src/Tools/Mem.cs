using Il2CppInterop.Runtime.InteropTypes;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// Reads and writes the game's own objects in memory, at a byte offset from the object's native
/// pointer, for the fields the interop layer does not reach. A zero pointer throws a
/// NullReferenceException rather than touching address zero, so a caller's catch still holds.
/// </summary>
internal static unsafe class Mem
{
  /// <summary>The native object behind a wrapper, or zero for none.</summary>
  public static nint PtrOf(Il2CppObjectBase obj) => obj != null ? obj.Pointer : nint.Zero;

  /// <summary>The pointer kept at an offset of an object; zero where it holds none.</summary>
  public static nint ReadPtr(nint obj, int offset) => *(nint*)At(obj, offset);

  public static int ReadInt(nint obj, int offset) => *(int*)At(obj, offset);

  public static void WriteInt(nint obj, int offset, int value) => *(int*)At(obj, offset) = value;

  private static byte* At(nint obj, int offset)
  {
    if (obj == nint.Zero)
      throw new NullReferenceException("read or write at offset " + offset + " of a null object");
    return (byte*)obj + offset;
  }
}
