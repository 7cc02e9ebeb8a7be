using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MelsaNex.ModCore;

/// <summary>
/// A managed replacement for the game's native sea-level flood fill: the fill's prologue is found in
/// the code section of GameAssembly by its signature, and <see cref="Fill"/> takes its place.
/// </summary>
internal static class SeaLevelFill
{
	[DllImport("kernel32", CharSet = CharSet.Unicode)]
	static extern nint GetModuleHandleW(string name);

	[DllImport("kernel32", CharSet = CharSet.Unicode)]
	static extern nint LoadLibraryW(string path);

	[DllImport("kernel32")]
	static extern bool VirtualProtect(nint address, nuint size, uint protect, out uint old);

	[DllImport("kernel32")]
	static extern nint GetCurrentProcess();

	[DllImport("kernel32")]
	static extern bool FlushInstructionCache(nint process, nint address, nuint size);

	[StructLayout(LayoutKind.Explicit)]
	unsafe struct Layer
	{
		/// <summary>
		/// Only these fields are read; their offsets must match the native layer passed to the
		/// fill.
		/// </summary>
		[FieldOffset(0)] public unsafe int* Tiles;
		[FieldOffset(32)] public int Width;
		[FieldOffset(36)] public int Height;
	}

	/// <summary>The fill's prologue in two builds of the game.</summary>
	static readonly byte[][] Signatures =
	{
		Bytes("55 41 57 41 56 56 57 53 48 83 ec 38 48 8d 6c 24 30 c5 f9 7f 75 f0 c5 f9 7e c1 85 c9 0f 88 72 01"),
		Bytes("55 41 56 56 57 53 48 83 ec 30 48 8d 6c 24 30 0f 29 75 f0 66 0f 6f f0 66 0f 70 c0 50 66 0f 50 c0"),
	};

	static byte[] Bytes(string hex)
	{
		var parts = hex.Split(' ');
		var result = new byte[parts.Length];
		for (var index = 0; index < parts.Length; index++)
			result[index] = Convert.ToByte(parts[index], 16);
		return result;
	}

	/// <summary>True once the game's own fill has been replaced.</summary>
	public static bool Installed { get; private set; }

	/// <summary>
	/// Finds the fill in GameAssembly by its signature and puts a jump to <see cref="Fill"/> over
	/// its prologue. Without the module, or in a build no signature matches, the game keeps its own
	/// fill and start goes on.
	/// </summary>
	public static unsafe void Install()
	{
		if (Installed)
			return;
		try {
			var module = GetModuleHandleW("GameAssembly.dll");
			if (module == 0)
				module = LoadLibraryW("GameAssembly.dll");
			if (module == 0) {
				CoreLog.Warn("sea-level fill: GameAssembly is not loaded; the game's own fill stays");
				return;
			}
			var text = TextSection(module, out var size);
			byte* target = null;
			for (var index = 0; index < Signatures.Length && target == null; index++)
				target = Find(text, size, Signatures[index]);
			if (target == null) {
				CoreLog.Warn("sea-level fill: the fill was not found in this build of the game; the game's own fill stays");
				return;
			}
			// mov rax, Fill; jmp rax - 12 bytes, inside the 32 the signature matched. Fill never
			// calls the game's fill, so nothing of the prologue has to be kept.
			var fill = (long)(delegate* unmanaged<long, int, Layer*, Layer*, void>)&Fill;
			var jump = new byte[] { 0x48, 0xb8, 0, 0, 0, 0, 0, 0, 0, 0, 0xff, 0xe0 };
			BitConverter.TryWriteBytes(jump.AsSpan(2, 8), fill);
			// 0x40: PAGE_EXECUTE_READWRITE, for as long as the jump is written.
			if (!VirtualProtect((nint)target, (nuint)jump.Length, 0x40, out var old))
				throw new InvalidOperationException("the fill's code could not be made writable");
			Marshal.Copy(jump, 0, (nint)target, jump.Length);
			VirtualProtect((nint)target, (nuint)jump.Length, old, out _);
			FlushInstructionCache(GetCurrentProcess(), (nint)target, (nuint)jump.Length);
			Installed = true;
			CoreLog.Info("sea-level fill: the game's fill is replaced");
		} catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
			// Not Windows: the first kernel32 call throws, and there is no game module to patch.
			CoreLog.Info("sea-level fill: no Windows module loader here (" + e.GetType().Name + "); the game's own fill stays");
		} catch (Exception e) {
			CoreLog.Warn("sea-level fill: not installed, the game's own fill stays (" + e.GetType().Name + ": " + e.Message + ")");
		}
	}

	static unsafe byte* TextSection(nint module, out int size)
	{
		var dos = (byte*)module;
		// PE headers: the value at 60 locates the NT headers; section count at +6, optional header
		// size at +20, and the section table follows at +24 plus that size.
		var headers = *(int*)(dos + 60);
		var sections = *(ushort*)(dos + headers + 6);
		var optional = *(ushort*)(dos + headers + 20);
		var table = dos + headers + 24 + optional;
		// Each section table entry is 40 bytes; the first one named .text wins.
		for (var index = 0; index < sections; index++, table += 40) {
			if (*table == '.' && table[1] == 't' && table[2] == 'e' && table[3] == 'x' && table[4] == 't') {
				// Virtual size and virtual address, so the result points into the loaded image.
				size = *(int*)(table + 8);
				return dos + *(int*)(table + 12);
			}
		}
		throw new InvalidOperationException("no .text section");
	}

	static unsafe byte* Find(byte* start, int size, byte[] signature)
	{
		var first = signature[0];
		// The limit keeps the last comparison inside the section.
		var limit = size - signature.Length;
		for (var offset = 0; offset <= limit; offset++) {
			if (start[offset] != first)
				continue;
			var match = 1;
			while (match < signature.Length && start[offset + match] == signature[match])
				match++;
			if (match == signature.Length)
				return start + offset;
		}
		// Null when nothing matches; only the first match is returned.
		return null;
	}

	/// <summary>
	/// The flood fill: from the start cell on, each allowed cell takes the higher level of its ground
	/// and the level passed to it, where that is below its own, and the fill spreads on from every cell
	/// it changes.
	/// </summary>
	[UnmanagedCallersOnly]
	static unsafe void Fill(long position, int tile, Layer* ground, Layer* allowed)
	{
		try {
			var width = allowed->Width;
			var height = allowed->Height;
			var groundWidth = ground->Width;
			var groundHeight = ground->Height;
			var todo = _todo ??= new long[4096];
			var count = 0;
			// position holds x in its low 32 bits and y in its high 32 bits.
			var startX = (int)position;
			var startY = (int)(position >> 32);
			// Only the start is checked here; neighbours are bounded when pushed.
			if (startX < 0 || startY < 0 || startX >= width || startY >= height)
				return;
			todo[count++] = Pack(startX, startY, tile);

			while (count > 0) {
				var entry = todo[--count];
				var x = (int)(entry & 0xFFFF);
				var y = (int)((entry >> 16) & 0xFFFF);
				// Arithmetic shift, so negative tile values come back unchanged.
				var incoming = (int)(entry >> 32);
				// Cells outside the ground layer read as tile 0.
				var current = x < groundWidth && y < groundHeight ? ground->Tiles[y * groundWidth + x] : 0;
				var effective = Level(current) < Level(incoming) ? incoming : current;
				var cell = allowed->Tiles + (y * width + x);
				// A cell only ever drops to a lower level and there are three levels, so each
				// changes at most twice and the fill ends.
				if (Level(effective) >= Level(*cell))
					continue;
				*cell = effective;
				// Room for up to four neighbours is made before pushing; the grown buffer is kept
				// for later calls on this thread.
				if (count + 4 > todo.Length) {
					Array.Resize(ref todo, todo.Length * 2);
					_todo = todo;
				}
				if (y + 1 < height)
					todo[count++] = Pack(x, y + 1, effective);
				if (x + 1 < width)
					todo[count++] = Pack(x + 1, y, effective);
				if (y > 0)
					todo[count++] = Pack(x, y - 1, effective);
				if (x > 0)
					todo[count++] = Pack(x - 1, y, effective);
			}
		} catch {
			// An exception must not escape into native code.
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static int Level(int tile) => tile switch { 3 => -1, 0 => -2, _ => 0 };

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static long Pack(int x, int y, int tile) => (uint)x | ((long)(uint)y << 16) | ((long)tile << 32);

	/// <summary>
	/// One buffer per thread, so concurrent fills never share it.
	/// </summary>
	[ThreadStatic]
	static long[] _todo;
}
