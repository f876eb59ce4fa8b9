/*
 * These tests copy LacPatch.exe into a fresh temporary game folder, run it under mono, and check
 * the files it leaves behind. Each test writes pak archives beside the exe and replacement files
 * in its data subfolder, then runs the program quietly or interactively. MakePak and ReadPak share
 * one archive layout, so AssertPatched can compare GRAPHICS.PAK entry by entry. A whole pak in
 * data replaces its namesake, and a GRAPHICS_-prefixed file replaces a matching entry, even when
 * the case differs. Both changes keep a .orig backup, and unchanged paks get no backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class LacPatchTests : IDisposable
{
    /// <summary>
    /// The path climbs from the test output folder to the program's Debug build, so the
    /// constructor's File.Copy fails unless that build exists.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin/Debug/net48/LacPatch.exe"));
    static readonly byte[] Header = { 0x50, 0x41, 0x43, 0x4B };
    const string Japanese = "背景.bmp";

    /// <summary>
    /// Each test instance gets its own folder, so tests never share files; Dispose removes it
    /// recursively.
    /// </summary>
    readonly string game = Path.Combine(Path.GetTempPath(), "lacpatch-" + Guid.NewGuid().ToString("N"));
    readonly string data;

    /// <summary>
    /// Code page 932 is only available after this provider is registered, and MakePak and ReadPak
    /// both need it.
    /// </summary>
    static LacPatchTests() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

    public LacPatchTests()
    {
        data = Path.Combine(game, "data");
        Directory.CreateDirectory(data);
        File.Copy(Exe, Path.Combine(game, "LacPatch.exe"));
    }

    public void Dispose() { Directory.Delete(game, true); }

    // An archive: 4 header bytes, int32 count, 40-byte index entries, then the data,
    // written here in reverse index order.
    static byte[] MakePak(params (string name, byte flag, byte[] bytes)[] entries)
    {
        var idx = new byte[entries.Length * 40];
        var body = new List<byte>();
        // For n entries the data begins after the 8-byte header and the 40n-byte index: 128 for
        // three entries.
        int dataStart = 8 + idx.Length;
        // With entries of 6, 6 and 9 bytes, keep.bin lands at 128, the Japanese name at 137 and
        // BG01.BMP at 143, so the offsets fall as the index rises.
        for (int i = entries.Length - 1; i >= 0; i--)
        {
            byte[] name = Encoding.GetEncoding(932).GetBytes(entries[i].name);
            // Name bytes are stored XORed with 0xFF, and the bytes after them stay zero as a
            // terminator. A name must fit in 31 bytes, because byte 31 holds the flag.
            for (int k = 0; k < name.Length; k++) idx[i * 40 + k] = (byte)(name[k] ^ 0xFF);
            idx[i * 40 + 31] = entries[i].flag;
            BitConverter.GetBytes(entries[i].bytes.Length).CopyTo(idx, i * 40 + 32);
            BitConverter.GetBytes(dataStart + body.Count).CopyTo(idx, i * 40 + 36);
            body.AddRange(entries[i].bytes);
        }
        return Header.Concat(BitConverter.GetBytes(entries.Length)).Concat(idx).Concat(body).ToArray();
    }

    static List<(string name, byte flag, byte[] bytes)> ReadPak(byte[] pak)
    {
        Assert.Equal(Header, pak.Take(4).ToArray());
        var list = new List<(string, byte, byte[])>();
        for (int i = 0, count = BitConverter.ToInt32(pak, 4); i < count; i++)
        {
            int o = 8 + i * 40, len = 0;
            while (len < 31 && pak[o + len] != 0) len++;
            string name = Encoding.GetEncoding(932).GetString(pak.Skip(o).Take(len).Select(b => (byte)(b ^ 0xFF)).ToArray());
            int size = BitConverter.ToInt32(pak, o + 32), off = BitConverter.ToInt32(pak, o + 36);
            // Content is sliced by each entry's own size and offset, so the result does not depend
            // on data order.
            list.Add((name, pak[o + 31], pak.Skip(off).Take(size).ToArray()));
        }
        return list;
    }

    static byte[] Bytes(string s) { return Encoding.ASCII.GetBytes(s); }

    string Game(string name) { return Path.Combine(game, name); }

    Process Start(string args)
    {
        // args is appended directly and so must start with a space. The working directory makes
        // the program's relative file names resolve in the game folder.
        var psi = new ProcessStartInfo("mono", "LacPatch.exe" + args) { WorkingDirectory = game, RedirectStandardError = true };
        return Process.Start(psi);
    }

    string RunQuiet()
    {
        using (Process p = Start(" /quiet"))
        {
            // stderr is read to the end before waiting, so a full pipe cannot block the child.
            string err = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return err;
        }
    }

    byte[] graphics = MakePak(("BG01.BMP", 1, Bytes("old bg")), (Japanese, 1, Bytes("old jp")), ("keep.bin", 1, Bytes("kept data")));

    void WriteGame()
    {
        File.WriteAllBytes(Game("SCRIPT.PAK"), Bytes("old script"));
        File.WriteAllBytes(Game("DATA.PAK"), Bytes("old data"));
        File.WriteAllBytes(Game("GRAPHICS.PAK"), graphics);
        File.WriteAllBytes(Game("VISUAL.PAK"), MakePak(("v.bmp", 1, Bytes("visual"))));
        File.WriteAllBytes(Path.Combine(data, "SCRIPT.PAK"), Bytes("new script"));
        File.WriteAllBytes(Path.Combine(data, "GRAPHICS_bg01.bmp"), Bytes("new background"));
        File.WriteAllBytes(Path.Combine(data, "GRAPHICS_" + Japanese), Bytes("new jp"));
    }

    void AssertPatched()
    {
        Assert.Equal("new script", File.ReadAllText(Game("SCRIPT.PAK")));
        Assert.Equal("old script", File.ReadAllText(Game("SCRIPT.PAK.orig")));
        Assert.Equal("old data", File.ReadAllText(Game("DATA.PAK")));
        // DATA.PAK has no replacement in data, so it must be left without a backup.
        Assert.False(File.Exists(Game("DATA.PAK.orig")));
        byte[] pak = File.ReadAllBytes(Game("GRAPHICS.PAK"));
        var entries = ReadPak(pak);
        Assert.Equal(new[] { "BG01.BMP", Japanese, "keep.bin" }, entries.Select(e => e.name));
        // Replaced entries have their flag cleared to 0; keep.bin keeps 1.
        Assert.Equal(new byte[] { 0, 0, 1 }, entries.Select(e => e.flag));
        Assert.Equal(new[] { "new background", "new jp", "kept data" }, entries.Select(e => Encoding.ASCII.GetString(e.bytes)));
        // The rebuilt archive must have no gaps: 8 + 120 + 14 + 6 + 9 = 157 bytes.
        Assert.Equal(8 + 3 * 40 + entries.Sum(e => e.bytes.Length), pak.Length);
        Assert.Equal(graphics, File.ReadAllBytes(Game("GRAPHICS.PAK.orig")));
        Assert.False(File.Exists(Game("GRAPHICS.PAK.new")));
        Assert.False(File.Exists(Game("VISUAL.PAK.orig")));
    }

    [Fact]
    public void QuietRunPatchesOwnFolder()
    {
        WriteGame();
        byte[] visual = File.ReadAllBytes(Game("VISUAL.PAK"));
        Assert.Equal("", RunQuiet());
        AssertPatched();
        Assert.Equal(visual, File.ReadAllBytes(Game("VISUAL.PAK")));
    }

    [Fact]
    public void SecondRunKeepsFirstBackup()
    {
        WriteGame();
        RunQuiet();
        // The backup must still hold "old script", so the second run must not overwrite the first
        // run's .orig.
        Assert.Equal("", RunQuiet());
        AssertPatched();
    }

    [Fact]
    public void MissingDataFolderIsReportedOnStandardError()
    {
        // With no data folder, the run must write an error and leave GRAPHICS.PAK unchanged and
        // unbacked.
        Directory.Delete(data);
        File.WriteAllBytes(Game("GRAPHICS.PAK"), graphics);
        Assert.NotEqual("", RunQuiet().Trim());
        Assert.Equal(graphics, File.ReadAllBytes(Game("GRAPHICS.PAK")));
        Assert.False(File.Exists(Game("GRAPHICS.PAK.orig")));
    }

    [Fact]
    public void InteractiveRunBesideGraphicsPatchesThenWaitsAtMessage()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "needs an X display: run under xvfb-run");
        WriteGame();
        using (Process p = Start(""))
        {
            try
            {
                // The loop polls for up to 60 s until the backup appears. The 3 s pause then shows
                // whether the process stays open at its message.
                for (int i = 0; i < 600 && !File.Exists(Game("GRAPHICS.PAK.orig")); i++) Thread.Sleep(100);
                Thread.Sleep(3000);
                // If the process has exited, its stderr becomes the failure message.
                Assert.False(p.HasExited, p.HasExited ? p.StandardError.ReadToEnd() : "");
                AssertPatched();
            }
            finally { if (!p.HasExited) p.Kill(); }
        }
    }
}
