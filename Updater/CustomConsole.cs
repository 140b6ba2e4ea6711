using System;

namespace Updater
{
    /// <summary>
    /// Writes at a position of the console window. Where there is no window to place text in (the
    /// output is redirected, or the row is past the buffer), emphasized text is written as a line
    /// and the rest is dropped.
    /// </summary>
    public static class CustomConsole
    {
        private static readonly object _lock = new object();

        public static void SetPositionAndWrite(int left, int top, string text, bool clearToEnd, bool emphasize)
        {
            lock (_lock)
            {
                if (Console.IsOutputRedirected || top >= Console.BufferHeight || left + text.Length >= Console.BufferWidth)
                {
                    if (emphasize)
                        Console.WriteLine(text);
                    return;
                }

                Console.SetCursorPosition(left, top);
                if (emphasize)
                    Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write(text);
                Console.ResetColor();
                if (clearToEnd)
                    Console.Write(new string(' ', Console.BufferWidth - left - text.Length - 1));
            }
        }
    }
}
