using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// Runs the built ScreenCapturer.exe under mono, as the README starts it, on the X display that
// xvfb-run gives the test run.
public class ScreenCapturerTests
{
    const uint STARTCODE = 9999999, ENDCODE = 6666666;

    static Process Start(string program, string arguments)
    {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        return Process.Start(info)!;
    }

    static Process StartCapturer()
    {
        string exe = typeof(ScreenCapturerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CapturerExe").Value!;
        var capturer = Start("mono", exe);
        capturer.StandardInput.AutoFlush = true;
        return capturer;
    }

    static void End(Process process)
    {
        if (!process.HasExited)
            process.Kill(true);
        process.Dispose();
    }

    // Reads one whole frame and returns its pixel bytes.
    static byte[] ReadFrame(BinaryReader reader, int w, int h)
    {
        Assert.Equal(STARTCODE, reader.ReadUInt32());
        Assert.Equal(w, reader.ReadInt32());
        Assert.Equal(h, reader.ReadInt32());
        byte[] pixels = reader.ReadBytes(w * h * 4);
        Assert.Equal(w * h * 4, pixels.Length);
        Assert.Equal(ENDCODE, reader.ReadUInt32());
        return pixels;
    }

    [Fact]
    public void GetWritesTheScreenAreaAtTheOffset()
    {
        // The window's inside spans (42..101, 32..71) on the black root; its border ends at x = 103.
        var window = Start("display", "-geometry +40+30 -size 60x40 xc:#3366CC");
        var capturer = StartCapturer();
        try
        {
            var reader = new BinaryReader(capturer.StandardOutput.BaseStream);
            byte[] pixels = null!;
            for (int tries = 0; tries < 60; tries++)
            {
                capturer.StandardInput.WriteLine("GET 20 10 95 40");
                pixels = ReadFrame(reader, 20, 10);
                if (pixels[0] == 0xCC)
                    break;
                Thread.Sleep(250);
            }
            // B, G, R, A of screen (95, 40), inside the window, and of (105, 40), right of it.
            Assert.Equal(new byte[] { 0xCC, 0x66, 0x33, 0xFF }, pixels.Take(4));
            Assert.Equal(new byte[] { 0, 0, 0, 0xFF }, pixels.Skip(10 * 4).Take(4));
        }
        finally
        {
            End(capturer);
            End(window);
        }
    }

    // EXIT, or the end of standard input (null), ends the program.
    [Theory]
    [InlineData("EXIT")]
    [InlineData(null)]
    public void ExitEndsTheProgram(string command)
    {
        var capturer = StartCapturer();
        try
        {
            if (command != null)
                capturer.StandardInput.WriteLine(command);
            else
                capturer.StandardInput.Close();
            Assert.True(capturer.WaitForExit(30000));
            Assert.Equal(0, capturer.ExitCode);
        }
        finally
        {
            End(capturer);
        }
    }

    [Fact]
    public void BlankLinesAndGetWithOtherThanFourValuesGiveNoFrame()
    {
        var capturer = StartCapturer();
        try
        {
            // Only the last GET answers, so the first frame read must be its 2 x 1 one. The many
            // ignored GETs before it make a long session, which must not exhaust the stack.
            capturer.StandardInput.Write("\n\nGET 1 1\nGET 1 1 0 0 0\n" + string.Concat(Enumerable.Repeat("GET 1 1\n", 200000)) + "GET 2 1 0 0\n");
            ReadFrame(new BinaryReader(capturer.StandardOutput.BaseStream), 2, 1);
        }
        finally
        {
            End(capturer);
        }
    }
}
