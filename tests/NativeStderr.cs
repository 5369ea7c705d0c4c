/*
 * Points file descriptor 2 at stderr.txt in the scratch HOME while the action runs, then restores
 * it and returns what was written. Redirecting Console.Error would miss native writes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace AlimBlink.Tests
{
    // The Windows stand-in reports what it shows on standard error, below the managed Console.
    static class NativeStderr
    {
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int target);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int open(string path, int flags, int mode);

        public static string Capture(Action action)
        {
            string path = Path.Combine(Scratch.Home, "stderr.txt");
            int saved = dup(2);
            // 0x1B6 is octal 0666; O_TRUNC clears any earlier capture.
            int file = open(path, 0x241 /* O_WRONLY | O_CREAT | O_TRUNC */, 0x1B6);
            dup2(file, 2);
            // Descriptor 2 now refers to the file, so this copy can be closed.
            close(file);
            try { action(); }
            finally
            {
                dup2(saved, 2);
                close(saved);
            }
            return File.ReadAllText(path);
        }
    }
}
