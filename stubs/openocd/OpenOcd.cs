// Stand-in for OpenOCD and the FPGA board behind its JTAG adapter (packed as
// source/bin/openocd.exe in the flasher's payload.zip). It runs the flasher's scripts
// (openocd.exe -s SCRIPTS -f FILE) command by command against an emulated board: an Artix-7 with
// its IDCODE and DNA, and its SPI flash kept in a file. The board is described by the file that
// WIN_STUB_BOARD names (key=value lines; see stubs/board.txt); without it no adapter is found.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

static class OpenOcd
{
    static readonly Dictionary<string, string> board = new Dictionary<string, string>();
    static readonly Dictionary<string, string> vars = new Dictionary<string, string>();
    static string scripts = ".", boardDir = ".", driver = "", usb = "";
    static ulong ir;
    static bool initialized;

    sealed class Stop : Exception { public readonly int Code; public Stop(int code) { Code = code; } }

    static int Main(string[] args)
    {
        string file = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-s") scripts = args[++i];
            else if (args[i] == "-f") file = args[++i];
        }
        Console.Error.WriteLine("Open On-Chip Debugger (stand-in)");
        try
        {
            LoadBoard();
            if (file == null || !File.Exists(file)) Fail("Can't find " + file);
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Run(line);
            }
            return 0;
        }
        catch (Stop stop) { return stop.Code; }
    }

    static void Out(string text) { Console.Out.WriteLine(text); Console.Out.Flush(); }
    static void Fail(string message) { Out("Error: " + message); throw new Stop(1); }

    static void LoadBoard()
    {
        string path = Environment.GetEnvironmentVariable("WIN_STUB_BOARD");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        boardDir = Path.GetDirectoryName(Path.GetFullPath(path));
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (line.TrimStart().StartsWith("#") || eq < 0) continue;
            board[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
    }

    static string Board(string key, string otherwise) { string v; return board.TryGetValue(key, out v) && v.Length > 0 ? v : otherwise; }
    static ulong Number(string text)
    {
        text = text.Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? ulong.Parse(text.Substring(2), NumberStyles.HexNumber) : ulong.Parse(text);
    }
    static ulong IdCode { get { return Number(Board("idcode", "0")); } }
    static ulong Dna { get { return Number("0x" + Board("dna", "0")); } }
    static string FlashImage { get { return Path.Combine(boardDir, Board("flash", "board-flash.bin")); } }

    /// <summary>
    /// Splits a command into words: {braced} words and [bracketed] commands stay whole.
    /// </summary>
    static List<string> Words(string line)
    {
        var words = new List<string>();
        int i = 0;
        while (i < line.Length)
        {
            if (char.IsWhiteSpace(line[i])) { i++; continue; }
            int start = i, depth = 0;
            bool braced = line[i] == '{';
            for (; i < line.Length && (depth > 0 || !char.IsWhiteSpace(line[i])); i++)
            {
                if (line[i] == (braced ? '{' : '[')) depth++;
                else if (line[i] == (braced ? '}' : ']')) depth--;
            }
            words.Add(line.Substring(start, i - start));
        }
        return words;
    }

    /// <summary>
    /// Substitutes $variables and [commands] in a word; a braced word stays literal.
    /// </summary>
    static string Subst(string word)
    {
        if (word.StartsWith("{") && word.EndsWith("}")) return word.Substring(1, word.Length - 2);
        string text = Regex.Replace(word, @"\$([A-Za-z_][A-Za-z0-9_]*)", m => { string v; if (!vars.TryGetValue(m.Groups[1].Value, out v)) Fail("can't read \"" + m.Groups[1].Value + "\": no such variable"); return v; });
        while (true)
        {
            int open = text.IndexOf('[');
            if (open < 0) return text;
            int depth = 0, close = open;
            for (; close < text.Length; close++) { if (text[close] == '[') depth++; else if (text[close] == ']' && --depth == 0) break; }
            text = text.Substring(0, open) + Run(text.Substring(open + 1, close - open - 1)) + text.Substring(Math.Min(text.Length, close + 1));
        }
    }

    static string Run(string line)
    {
        var w = Words(line);
        string command = w[0];
        Func<int, string> arg = n => n < w.Count ? Subst(w[n]) : "";
        switch (command)
        {
            case "telnet_port": case "tcl_port": case "gdb_port": case "reset_config": case "tap_enable": return "";
            case "adapter":
                if (arg(1) == "driver") driver = arg(2);
                return "";
            case "ch347": case "ftdi":
                if (arg(1) == "vid_pid") usb = arg(2).Substring(2) + ":" + arg(3).Substring(2);
                return "";
            case "find":
                if (!File.Exists(Path.Combine(scripts, arg(1)))) Fail("Can't find " + arg(1));
                return Path.Combine(scripts, arg(1));
            case "source":
                if (!File.Exists(arg(1))) Fail("Can't find " + arg(1));
                return "";
            case "init":
                if (!board.ContainsKey("usb") || Board("usb", "") != usb || Board("driver", "") != driver)
                    Fail(driver == "ch347" ? "CH347 open error: device not found" : "unable to open ftdi device with vid " + usb.Split(':')[0] + ", pid " + usb.Split(':').Last());
                initialized = true;
                Out("Info : JTAG tap: xc7.tap tap/device found: 0x" + IdCode.ToString("x8"));
                return "";
            case "irscan": Tap(); ir = Number(arg(2)); return "";
            case "drscan": Tap(); return (ir == 0x09 ? IdCode : 0).ToString("x8");
            case "echo": Out(string.Join(" ", w.Skip(1).Select(Subst).ToArray())); return "";
            case "scan": vars[arg(3)] = Number("0x" + arg(1)).ToString(); return "";
            case "set": vars[w[1]] = arg(2); return vars[w[1]];
            case "expr": return Expr(arg(1)).ToString();
            case "if": if (Expr(Subst(w[1])) != 0) Run(w[2].Substring(1, w[2].Length - 2)); return "";
            case "error": Fail(arg(1)); return "";
            case "after": Thread.Sleep((int)Math.Min(2000, Number(arg(1)))); return "";
            case "xc7_get_dna": Tap(); return (Dna << 7).ToString();
            case "xilinx_print_dna":
                ulong dna = Number(arg(1)) >> 7;
                Out("DNA = " + Convert.ToString((long)dna, 2).PadLeft(57, '0') + " (0x" + dna.ToString("x16") + ")");
                return "";
            case "jtagspi_init":
                Tap();
                string bit = arg(2);
                if (!File.Exists(bit)) Fail("couldn't open " + bit);
                if (!bit.Contains(Part() + ".bit")) Fail("JTAG scan chain interrogation failed: bitstream " + Path.GetFileName(bit) + " does not fit the device");
                vars["_FLASHNAME"] = "xc7.spi";
                Out("Info : Found flash device 'micron n25q128' (ID 0x0018ba20)");
                return "";
            case "flash": return Flash(arg(1), arg(3), Number(arg(4)));
            case "xc7_program": Tap(); Out("Info : xc7 configuration reloaded from flash"); return "";
            case "shutdown": Out("shutdown command invoked"); throw new Stop(0);
            default: Fail("invalid command name \"" + command + "\""); return "";
        }
    }

    static void Tap() { if (!initialized) Fail("JTAG scan chain is not initialized"); }

    static string Part()
    {
        switch (IdCode & 0x0fffffff)
        {
            case 0x0362D093: return "xc7a35t";
            case 0x0362C093: return "xc7a50t";
            case 0x03632093: return "xc7a75t";
            case 0x03631093: return "xc7a100t";
            default: return "unknown";
        }
    }

    /// <summary>
    /// flash write_image erase FILE ADDRESS: erases and writes 64 KiB sectors with a Write:0x
    /// progress line each; the board may be told to crash at an offset (crash_at), to report
    /// instant erases (fast_erase=1) or to write slowly (block_ms).
    /// flash verify_bank BANK FILE ADDRESS: compares the flash with the file.
    /// </summary>
    static string Flash(string action, string file, ulong address)
    {
        if (!vars.ContainsKey("_FLASHNAME")) Fail("flash bank not found; run jtagspi_init first");
        if (!File.Exists(file)) Fail("couldn't open " + file);
        byte[] data = File.ReadAllBytes(file);
        byte[] flash = File.Exists(FlashImage) ? File.ReadAllBytes(FlashImage) : new byte[0];
        const int sector = 65536;
        if (action == "verify_bank")
        {
            for (int i = 0; i < data.Length; i++)
                if ((ulong)i + address >= (ulong)flash.Length || flash[(int)address + i] != data[i]) Fail("checksum mismatch - attempting binary compare\ndiff " + i + " address 0x" + ((ulong)i + address).ToString("x8"));
            Out("Info : contents match");
            return "";
        }
        if (action != "write_image") Fail("invalid subcommand \"" + action + "\"");
        long crashAt = board.ContainsKey("crash_at") && board["crash_at"].Length > 0 ? (long)Number(board["crash_at"]) : -1;
        int eraseMs = int.Parse(Board("erase_ms", "20")), blockMs = int.Parse(Board("block_ms", "0"));
        bool fastErase = Board("fast_erase", "0") == "1";
        if (flash.Length < (long)address + data.Length) Array.Resize(ref flash, (int)address + data.Length);
        for (int offset = 0; offset < data.Length; offset += sector)
        {
            Thread.Sleep(eraseMs);
            Out("Info : sector " + (offset / sector) + " took " + (fastErase ? 0 : eraseMs) + " ms");
            int count = Math.Min(sector, data.Length - offset);
            if (crashAt >= 0 && offset + count > crashAt)
            {
                Array.Copy(data, offset, flash, (int)address + offset, (int)Math.Max(0, crashAt - offset));
                File.WriteAllBytes(FlashImage, flash);
                Console.Error.WriteLine("Segmentation fault");
                throw new Stop(139);
            }
            Array.Copy(data, offset, flash, (int)address + offset, count);
            File.WriteAllBytes(FlashImage, flash);
            Thread.Sleep(blockMs);
            Out("Write:0x" + (offset + count).ToString("x8"));
        }
        Out("wrote " + data.Length + " bytes from file " + file);
        return "";
    }

    static ulong Expr(string text)
    {
        var tokens = Regex.Matches(Subst(text), @"0x[0-9a-fA-F]+|\d+|>>|<<|==|!=|&&|\|\||[-+*&|()!<>]").Cast<Match>().Select(m => m.Value).ToList();
        int pos = 0;
        return Parse(tokens, ref pos, 0);
    }

    static readonly string[][] levels = { new[] { "||" }, new[] { "&&" }, new[] { "|" }, new[] { "&" }, new[] { "==", "!=" }, new[] { "<", ">" }, new[] { ">>", "<<" }, new[] { "+", "-" }, new[] { "*" } };

    static ulong Parse(List<string> t, ref int pos, int level)
    {
        if (level == levels.Length)
        {
            string token = t[pos++];
            if (token == "(") { ulong v = Parse(t, ref pos, 0); pos++; return v; }
            if (token == "!") return Parse(t, ref pos, level) == 0 ? 1UL : 0UL;
            return Number(token);
        }
        ulong left = Parse(t, ref pos, level + 1);
        while (pos < t.Count && levels[level].Contains(t[pos]))
        {
            string op = t[pos++];
            ulong right = Parse(t, ref pos, level + 1);
            switch (op)
            {
                case "||": left = left != 0 || right != 0 ? 1UL : 0UL; break;
                case "&&": left = left != 0 && right != 0 ? 1UL : 0UL; break;
                case "|": left |= right; break;
                case "&": left &= right; break;
                case "==": left = left == right ? 1UL : 0UL; break;
                case "!=": left = left != right ? 1UL : 0UL; break;
                case "<": left = left < right ? 1UL : 0UL; break;
                case ">": left = left > right ? 1UL : 0UL; break;
                case ">>": left >>= (int)right; break;
                case "<<": left <<= (int)right; break;
                case "+": left += right; break;
                case "-": left -= right; break;
                case "*": left *= right; break;
            }
        }
        return left;
    }
}
