using System.Runtime.InteropServices;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// The game runs with a command console window open. QuickEdit lets a click on that window
/// select text rather than count as input, and while it is selected the game hangs. This
/// switches it off.
/// </summary>
internal static class ConsoleGuard
{
  [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern nint CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

  [DllImport("kernel32.dll", EntryPoint = "GetConsoleMode", SetLastError = true)]
  private static extern bool GetConsoleMode(nint handle, out uint mode);

  [DllImport("kernel32.dll", EntryPoint = "SetConsoleMode", SetLastError = true)]
  private static extern bool SetConsoleMode(nint handle, uint mode);

  [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
  private static extern bool CloseHandle(nint handle);

  private const uint GenericRead = 0x80000000;
  private const uint GenericWrite = 0x40000000;
  private const uint ShareRead = 1;
  private const uint ShareWrite = 2;
  private const uint OpenExisting = 3;
  private const uint EnableQuickEdit = 0x0040;
  private const uint EnableExtendedFlags = 0x0080;

  public static void DisableQuickEdit()
  {
    try
    {
      // CONIN$ opens the console's input buffer itself, which still works when standard input is
      // redirected.
      var h = CreateFile("CONIN$", GenericRead | GenericWrite, ShareRead | ShareWrite, nint.Zero, OpenExisting, 0, nint.Zero);
      // Both a zero handle and INVALID_HANDLE_VALUE mean the open failed, for example when there
      // is no console.
      if (h == nint.Zero || h == new nint(-1))
        return;
      try
      {
        // Nothing is written when the mode cannot be read or QuickEdit is already off.
        if (!GetConsoleMode(h, out var mode) || (mode & EnableQuickEdit) == 0)
          return;
        // EnableExtendedFlags has to stay set while QuickEdit is cleared, and the caller's
        // own console behaviour is otherwise left alone.
        if (SetConsoleMode(h, (mode & ~EnableQuickEdit) | EnableExtendedFlags))
          CoreLog.Info("console QuickEdit switched off, so clicking the console window can no longer freeze the game");
      }
      finally { CloseHandle(h); }
    }
    catch (Exception) { }
  }
}
