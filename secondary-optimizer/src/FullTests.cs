/*
 * Runs a self-test of an XgtEngine instance as a chain of named checks: each passing check's name
 * is appended to a list, and the first failing one throws and ends the run. It covers catalogue
 * sizes and quick defaults, the one-button form, refusal paths, fixture cleanup in a temporary
 * folder with a junction, timer toggling, a real benchmark, backup and restore of an extra setting
 * through read and write hooks, and the quick flow through substituted operations. Long engine
 * actions are started with Call and polled by Job until Busy clears. Hooks and substituted
 * operations are set on the shared engine and cleared before the later checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal static class FullTests
{
    /// <summary>
    /// Casts a status or result object to a dictionary; a non-dictionary value throws
    /// InvalidCastException.
    /// </summary>
    static Dictionary<string, object> M(object o) { return (Dictionary<string, object>)o; }
    /// <summary>
    /// Starts an asynchronous action, polls Busy every 20 ms for up to 120 seconds, and then reads
    /// Status; throws if the job is still busy or reports a non-null error, otherwise returns the
    /// result dictionary.
    /// </summary>
    static Dictionary<string, object> Job(XgtEngine e, string action, Dictionary<string, object> b)
    {
        e.Call(action, b);
        DateTime until = DateTime.UtcNow.AddSeconds(120);
        while (e.Busy && DateTime.UtcNow < until) Thread.Sleep(20);
        var s = M(e.Status());
        // A timed-out job is reported with whatever error the status holds, which may be empty.
        if (e.Busy || s["error"] != null) throw new Exception(action + ": " + s["error"]);
        return M(s["result"]);
    }
    public static object Run(XgtEngine e)
    {
        var checks = new List<string>();
        // Throwing with the check's name aborts Run at the first failure, so checks lists passing
        // names in execution order.
        Action<string, bool> ok = (n, b) => { if (!b) throw new Exception(n); checks.Add(n); };
        // The Distinct count also rules out duplicate cache ids, not just a wrong total.
        ok("all 17 original cleanup categories retained", XgtEngine.Caches().Length == 17 && XgtEngine.Caches().Select(c => c.Id).Distinct().Count() == 17);
        ok("all 17 original services retained", XgtEngine.Services.Count == 17);
        // Five tunes plus seven extras make the twelve categories named here.
        ok("all 12 original adjustable optimization categories retained", XgtEngine.Tunes.Length == 5 && XgtEngine.Extras.Count == 7);
        using (var form = new OneButtonForm(e, new string[0]))
        {
            ok("native UI contains exactly one button", form.Controls.OfType<Button>().Count() == 1);
            ok("native UI contains a progress bar", form.Controls.OfType<ProgressBar>().Count() == 1);
        }
        ok("wireless network service excluded from default quick", !XgtEngine.QuickServiceDefaults.Contains("WlanSvc"));
        ok("original cautious settings remain opt-in", !XgtEngine.QuickExtraDefaults.Contains("pagefile") && !XgtEngine.QuickExtraDefaults.Contains("nagle"));
        ok("irreversible extra cleanup remains opt-in", !XgtEngine.QuickCacheDefaults.Contains("recycle") && !XgtEngine.QuickCacheDefaults.Contains("windows_old"));
        ok("installer prefetch pagefile are information only", XgtEngine.Caches().Where(c => new[] { "installer", "prefetch", "pagefile_info" }.Contains(c.Id)).All(c => c.Pattern.StartsWith("readonly")));
        ok("all original browser and shader roots retained", XgtEngine.Caches().First(c => c.Id == "browser").AllRoots.Length == 4 && XgtEngine.Caches().First(c => c.Id == "shader").AllRoots.Length == 5);
        bool rejected = false;
        // Any exception from Apply counts as a refusal.
        try { e.Apply(new[] { "svc:WinDefend" }); } catch { rejected = true; }
        ok("non-allowlisted services refused", rejected);
        // An apply request sent without the confirmed flag is expected to throw.
        rejected = false; try { e.Call("apply", XgtEngine.Obj("ids", new[] { "usb_suspend" })); } catch { rejected = true; }
        ok("mutations require internal confirmed request", rejected);
        // The "N" GUID format gives a folder name without hyphens that is unique per run.
        string root = Path.Combine(Path.GetTempPath(), "xgt-full-proof-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        string oldf = Path.Combine(root, "old.tmp"), driver = Path.Combine(root, "test.sys"), firmware = Path.Combine(root, "keep.bin"), recent = Path.Combine(root, "new.tmp");
        // These three files are backdated to 2020, while new.tmp keeps the current time; only
        // old.tmp is expected to be removed, so the .sys and .bin files must survive despite their
        // age.
        foreach (string p in new[] { oldf, driver, firmware }) { File.WriteAllText(p, "fixture"); File.SetCreationTimeUtc(p, new DateTime(2020, 1, 1)); File.SetLastWriteTimeUtc(p, new DateTime(2020, 1, 1)); }
        File.WriteAllText(recent, "new");
        // Passing an explicit fixture cache with pattern "*" limits cleanup to the temporary root.
        var clean = M(e.Clean(new[] { "fixture" }, new[] { new XgtEngine.Cache("fixture", "fixture", root, "", false, "*") }));
        ok("expired fixture cleaned", !File.Exists(oldf) && Convert.ToInt32(clean["deleted"]) == 1);
        ok("drivers firmware and recent files preserved", File.Exists(driver) && File.Exists(firmware) && File.Exists(recent));
        // The file sits in the engine's data folder, outside root, so DeleteCandidate must throw
        // and leave it in place.
        string outside = Path.Combine(e.Data, "outside.tmp"); File.WriteAllText(outside, "keep"); rejected = false;
        try { XgtEngine.DeleteCandidate(root, outside); } catch { rejected = true; }
        ok("outside cleanup scope refused", rejected && File.Exists(outside));
        string item = Path.Combine(e.Data, "outside"); Directory.CreateDirectory(item); string inside = Path.Combine(item, "keep.tmp"); File.WriteAllText(inside, "keep");
        string link = Path.Combine(root, "link");
        // Creates a directory junction inside root that points at a folder outside it; cleanup
        // must not follow the link and delete keep.tmp.
        XgtEngine.Run("cmd.exe", "/c mklink /J \"" + link + "\" \"" + item + "\"", 60000);
        try { e.Clean(new[] { "fixture" }, new[] { new XgtEngine.Cache("fixture", "fixture", root, "", false, "*") }); ok("junction cleanup boundary preserved", File.Exists(inside)); }
        finally { Directory.Delete(link); }
        // Enabling twice and then disabling twice must leave the timer inactive.
        e.SetTimer(true); e.SetTimer(true); e.SetTimer(false); e.SetTimer(false);
        ok("timer balance is idempotent", !Convert.ToBoolean(M(e.TimerStatus())["active"]));
        // Runs the real benchmark through Job with no request body.
        var bench = Job(e, "bench", null);
        ok("all six measurements retained", ((ICollection)M(bench["benchmark"])["metrics"]).Count == 6);
        // Not awaited through Job; the baseline file is checked straight after the call.
        e.Call("baseline", null);
        ok("baseline comparison retained", File.Exists(Path.Combine(e.Data, "baseline-native.json")));
        ok("reference score and comparison retained", M(bench["benchmark"]).ContainsKey("summary"));
        Dictionary<string, object> original = XgtEngine.Obj("enabled", true);
        // The serialize and parse round trip gives current its own copy, so later writes never
        // change original.
        Dictionary<string, object> current = e.Parse<Dictionary<string, object>>(e.Serialize(original)); int writes = 0;
        e.ExtraReadHook = id => e.Parse<Dictionary<string, object>>(e.Serialize(current));
        // Simulated write: a restore copies the supplied state back, and any other write turns the
        // setting off.
        e.ExtraWriteHook = (id, s, restore) => { writes++; current = restore ? e.Parse<Dictionary<string, object>>(e.Serialize(s)) : XgtEngine.Obj("enabled", false); };
        var applyResult = M(e.Apply(new[] { "extra:memory_compression" }));
        // The backup must hold enabled true, the value before Apply switched it off.
        ok("extra settings backed up before modification", e.LoadExtras().items.ContainsKey("memory_compression") && Equals(e.LoadExtras().items["memory_compression"]["enabled"], true));
        ok("extra settings write is verified", Convert.ToInt32(applyResult["success"]) == 1 && Equals(current["enabled"], false));
        e.Apply(new[] { "extra:memory_compression" });
        // A second Apply, made while the setting is already off, must not overwrite the first
        // backup.
        ok("repeat preserves first original value", Equals(e.LoadExtras().items["memory_compression"]["enabled"], true));
        Dictionary<string, object> restored = M(e.Restore());
        // A full restore must match the original state, empty the backup store and report no
        // errors.
        ok("exact extra state restored", XgtEngine.StateEqual(current, original) && e.LoadExtras().items.Count == 0 && ((ICollection)restored["errors"]).Count == 0);
        // This hook fails only on restore, so Apply still switches the setting off and only
        // Restore errors.
        e.ExtraWriteHook = (id, s, restore) => { if (restore) throw new Exception("intentional restore fixture failure"); current = XgtEngine.Obj("enabled", false); };
        e.Apply(new[] { "extra:memory_compression" }); restored = M(e.Restore());
        // After a failed restore the backup must stay and exactly one error must be reported.
        ok("failed restore keeps original backup", e.LoadExtras().items.Count == 1 && ((ICollection)restored["errors"]).Count == 1);
        // A working hook lets this final Restore clear the kept backup before the hooks are
        // removed.
        e.ExtraWriteHook = (id, s, restore) => { current = e.Parse<Dictionary<string, object>>(e.Serialize(s)); };
        e.Restore(); e.ExtraReadHook = null; e.ExtraWriteHook = null;
        // The check is recorded only if CheckMutationSyntax returns without throwing.
        e.CheckMutationSyntax(); ok("all ten apply and restore PowerShell variants parse without execution", true);
        // The plan selects one cache and one tune, matching the ids sent in the quick request.
        var plan = XgtEngine.Obj("admin", true, "items", new[] { XgtEngine.Obj("kind", "cache", "id", "temp_user", "available", true, "selected", true, "name", "fixture", "note", "fixture"), XgtEngine.Obj("kind", "tune", "id", "usb_suspend", "available", true, "selected", true, "name", "fixture", "note", "fixture") });
        Func<object> quickBench = () => XgtEngine.Obj("benchmark", XgtEngine.Obj("when", "fixture", "metrics", new object[0]));
        var order = new List<string>();
        // Every quick stage uses these substitutes, and Finished records each completed stage id
        // in order.
        e.QuickTestOperations = new XgtEngine.QuickOperations
        {
            Plan = () => plan, Overview = () => XgtEngine.Obj("cpu", "fixture"), Before = quickBench, After = quickBench,
            Scan = () => XgtEngine.Obj("items", new object[0]), Clean = ids => XgtEngine.Obj("deleted", 0, "bytes", 0, "errors", new string[0]),
            Apply = ids => XgtEngine.Obj("items", new[] { XgtEngine.Obj("id", "usb_suspend", "ok", true) }, "success", 1),
            Timer = b => XgtEngine.Obj("active", b), Usb = () => XgtEngine.Obj("devices", new object[0]), Finished = id => order.Add(id)
        };
        var q = Job(e, "quick", XgtEngine.Obj("confirmed", true, "cache_ids", new[] { "temp_user" }, "tune_ids", new[] { "usb_suspend" }));
        ok("one click executes all nine ordered stages", order.SequenceEqual(new[] { "overview", "before", "scan", "clean", "apply", "timer", "usb", "after", "report" }));
        ok("one click automatically saves report", File.Exists(Convert.ToString(M(q["quick"])["report_path"])) && Convert.ToInt32(M(q["quick"])["completed"]) == 9);
        // The USB stage now throws, so the run must count exactly one failure yet still save its
        // report.
        e.QuickTestOperations.Usb = () => { throw new Exception("intentional diagnostic fixture failure"); };
        q = Job(e, "quick", XgtEngine.Obj("confirmed", true, "cache_ids", new string[0], "tune_ids", new string[0]));
        ok("partial failure visible while report still saved", Convert.ToInt32(M(q["quick"])["failed"]) == 1 && File.Exists(Convert.ToString(M(q["quick"])["report_path"])));
        // Requesting cancel after the "before" stage must stop the flow while still writing a
        // partial report.
        e.QuickTestOperations.Usb = () => XgtEngine.Obj("devices", new object[0]); e.QuickTestOperations.Finished = id => { if (id == "before") e.Call("cancel", null); };
        q = Job(e, "quick", XgtEngine.Obj("confirmed", true, "cache_ids", new string[0], "tune_ids", new string[0]));
        ok("cancel preserves partial report", Equals(M(q["quick"])["cancelled"], true) && File.Exists(Convert.ToString(M(q["quick"])["report_path"])));
        // Clearing the substitutes makes the next two checks use the real status and diagnostics.
        e.QuickTestOperations = null;
        ok("original system status retained", M(e.Overview()).ContainsKey("cpu"));
        ok("USB and PCIe diagnostics retained", M(e.Usb()).ContainsKey("pcie"));
        // PolishTests appends its own check names to the same list.
        PolishTests.Run(e, checks);
        // The summary flags are fixed literals and are not derived from the checks above.
        return XgtEngine.Obj("ok", true, "version", "1.1.1", "checks", checks, "real_system_settings_modified", false, "real_user_cache_deleted", false, "usb_driver_changes", false, "simulation_note", "Extra setting writes and complete quick flow use controlled fixtures. Actual benchmarks, system status, USB/PCIe diagnostics and timer request are exercised.");
    }
}
