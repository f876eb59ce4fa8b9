/*
 * Installs a localization patch into game archive files. Main finds the game folder: the
 * executable's own folder, or one the user picks unless the /quiet argument is given. It copies
 * SCRIPT.PAK and DATA.PAK over wholesale from the data folder, then has Apply rebuild GRAPHICS.PAK
 * and VISUAL.PAK entry by entry. Backup keeps a one-time .orig copy before any archive is changed.
 * Any exception ends the run and is reported in a message box, or on stderr in quiet mode.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>一键应用汉化补丁：从 data/ 目录把中文资源套进 SCRIPT/DATA/GRAPHICS/VISUAL 四个 PAK。</summary>
class LacPatch
{
    /// <summary>
    /// Bytes per index record: name field at 0–30, a flag byte at 31, data length at 32 and data
    /// offset at 36.
    /// </summary>
    const int ENTRY = 40;
    static bool Quiet;

    static string FindGameDir()
    {
        // The executable's folder is used if it holds GRAPHICS.PAK; otherwise the user is asked,
        // and cancelling returns null, which Main treats as a silent exit.
        string self = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        if (File.Exists(Path.Combine(self, "GRAPHICS.PAK"))) return self;
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = "请选择游戏根目录（包含 GRAPHICS.PAK 的文件夹）";
            return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
        }
    }

    /// <summary>
    /// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Quiet = args.Length > 0 && args[0] == "/quiet";
        try
        {
            // Quiet mode skips the GRAPHICS.PAK check and uses the executable's folder as is.
            string game = !Quiet ? FindGameDir() : AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if (game == null) return;
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

            // 直接替换（格式与原版完全一致）
            string[] direct = { "SCRIPT.PAK", "DATA.PAK" };
            foreach (string name in direct)
            {
                string src = Path.Combine(dir, name);
                // A missing replacement is skipped, so the game's own file stays untouched.
                if (!File.Exists(src)) continue;
                string dst = Path.Combine(game, name);
                Backup(dst);
                File.Copy(src, dst, true);
            }

            // 含图像包：GRAPHICS、VISUAL
            Apply(Path.Combine(game, "GRAPHICS.PAK"), dir, "GRAPHICS");
            Apply(Path.Combine(game, "VISUAL.PAK"), dir, "VISUAL");

            if (!Quiet)
                MessageBox.Show("汉化完成。\n\n现在用「君が呼ぶ、メギドの丘で CHS.exe」启动游戏即可。",
                    "汉化补丁", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            if (!Quiet)
                MessageBox.Show("出错：" + ex.Message, "汉化补丁",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                Console.Error.WriteLine(ex.Message);
        }
    }

    static void Backup(string path)
    {
        string bak = path + ".orig";
        // Only the first backup is kept, so a rerun never replaces the original with an already
        // patched file.
        if (File.Exists(path) && !File.Exists(bak)) File.Copy(path, bak, true);
    }

    static void Apply(string pakPath, string dataDir, string prefix)
    {
        if (!File.Exists(pakPath)) return;

        // 收集本地替换文件：<prefix>_name -> 文件
        Dictionary<string, string> repl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string f in Directory.GetFiles(dataDir, prefix + "_*"))
        {
            // The prefix and underscore are stripped, so GRAPHICS_title.bmp becomes key
            // "title.bmp", matched case-insensitively against entry names.
            string key = Path.GetFileName(f).Substring(prefix.Length + 1);
            repl[key] = f;
        }
        // With nothing to replace, the archive is neither backed up nor rewritten.
        if (repl.Count == 0) return;

        Backup(pakPath);
        // The rebuild goes to a side file, and the original is replaced only after it completes.
        string tmpPath = pakPath + ".new";
        using (FileStream pak = new FileStream(pakPath, FileMode.Open, FileAccess.Read))
        using (FileStream outp = new FileStream(tmpPath, FileMode.Create, FileAccess.Write))
        {
            byte[] hdr = new byte[8];
            pak.Read(hdr, 0, 8);
            // The entry count sits at byte 4; all eight header bytes are copied unchanged.
            int count = BitConverter.ToInt32(hdr, 4);
            byte[] idx = new byte[count * ENTRY];
            pak.Read(idx, 0, idx.Length);

            // Data begins right after the index, e.g. 10 entries give 8 + 400 = 408.
            long dataStart = 8 + (long)count * ENTRY;
            long cur = 0;
            outp.Write(hdr, 0, 8);
            // The zeros reserve room for the index, which is filled in at the end once every
            // offset is known.
            outp.Write(new byte[idx.Length], 0, idx.Length); // 占位，紧挨头部

            for (int i = 0; i < count; i++)
            {
                int o = i * ENTRY;
                // A name is at most 31 bytes, ending at the first zero; each byte is XORed with
                // 0xFF and read as code page 932 (Shift-JIS).
                int len = 0; while (len < 31 && idx[o + len] != 0) len++;
                byte[] name = new byte[len];
                for (int k = 0; k < len; k++) name[k] = (byte)(idx[o + k] ^ 0xFF);
                string nm = Encoding.GetEncoding(932).GetString(name);
                int srcLen = BitConverter.ToInt32(idx, o + 32);
                int srcOff = BitConverter.ToInt32(idx, o + 36);

                if (repl.ContainsKey(nm))
                {
                    byte[] newData = File.ReadAllBytes(repl[nm]);
                    outp.Write(newData, 0, newData.Length);
                    // Replacement bytes are written raw, so the flag is cleared, and the length
                    // and offset now describe the new data.
                    idx[o + 31] = 0; // 无加密
                    BitConverter.GetBytes(newData.Length).CopyTo(idx, o + 32);
                    // The offset is dataStart plus the bytes written so far, e.g. 408 + 1000 =
                    // 1408.
                    BitConverter.GetBytes((int)(dataStart + cur)).CopyTo(idx, o + 36);
                    cur += newData.Length;
                }
                else
                {
                    // Kept entries are copied in index order and packed contiguously; their length
                    // and flag stay, and only the offset changes.
                    pak.Seek(srcOff, SeekOrigin.Begin);
                    byte[] buf = new byte[81920];
                    int remaining = srcLen;
                    while (remaining > 0)
                    {
                        int n = pak.Read(buf, 0, Math.Min(buf.Length, remaining));
                        if (n <= 0) break;
                        outp.Write(buf, 0, n);
                        remaining -= n;
                    }
                    BitConverter.GetBytes((int)(dataStart + cur)).CopyTo(idx, o + 36);
                    cur += srcLen;
                }
            }
            // The placeholder is overwritten with the updated index.
            outp.Seek(8, SeekOrigin.Begin);
            outp.Write(idx, 0, idx.Length);
        }
        // File.Move will not overwrite an existing file, so the old archive is deleted first.
        File.Delete(pakPath);
        File.Move(tmpPath, pakPath);
    }
}
