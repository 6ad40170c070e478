/*
 * Runs ordered self-checks on one XgtEngine, adding each passing check's text to the caller's list
 * and stopping at the first failure. The checks share the engine and a profile file in its data
 * folder. They cover profile parsing through PrepareBody, result classification through the static
 * Outcome, benchmark comparison, progress percentages from OneButtonForm and activity snapshots.
 * Two full quick runs then use stub QuickOperations and are polled with Wait, and a last check
 * uses a second engine whose runs path is a plain file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class PolishTests
{
    private static Dictionary<string,object> M(object x){return (Dictionary<string,object>)x;}
    /// <summary>
    /// Polls Busy every 10 ms for up to 30 seconds, then throws if still busy; otherwise returns a
    /// fresh status dictionary.
    /// </summary>
    private static Dictionary<string,object> Wait(XgtEngine e)
    {
        DateTime deadline=DateTime.UtcNow.AddSeconds(30);
        while(e.Busy && DateTime.UtcNow<deadline) System.Threading.Thread.Sleep(10);
        if(e.Busy)throw new Exception("polish timeout");
        return M(e.Status());
    }
    public static void Run(XgtEngine e,List<string> checks)
    {
        // A failed check throws with its own text, so Run stops there; the list only ever holds
        // checks that passed.
        Action<string,bool> record=(n,b)=>{if(!b)throw new Exception(n);checks.Add(n);};

        int queries=0;
        // The hook throws, so any settings read while preparing these bodies aborts Run before the
        // queries==0 check is reached.
        e.ExtraReadHook=id=>{queries++;throw new Exception("must not query");};
        string profile=Path.Combine(e.Data,"profile.json");
        foreach(string id in new []{"quick","restore","bench","scan","usb","items","overview"}) e.PrepareBody(id,profile);
        record("quick and diagnostic startup skip duplicate settings queries",queries==0);
        // Cleared before the checks below, which may read settings.
        e.ExtraReadHook=null;
        // The profile keeps an empty cache list and three tune ids, and the next check expects
        // both exactly as saved.
        e.Save(profile,XgtEngine.Obj("cache_ids",new string[0],"tune_ids",new []{"extra:pagefile","extra:nagle","svc:WlanSvc"}));
        Dictionary<string,object> exact=e.PrepareBody("quick",profile);
        record("advanced opt-in profile preserves original optional functions",((string[])exact["cache_ids"]).Length==0 && ((string[])exact["tune_ids"]).Length==3);
        // A profile asking for the "installer" cache id is expected to make PrepareBody throw for
        // the quick body.
        e.Save(profile,XgtEngine.Obj("cache_ids",new [] {"installer"}));bool profileProtected=false;try{e.PrepareBody("quick",profile);}catch{profileProtected=true;}
        record("read-only cleanup remains protected from custom profile",profileProtected);
        // tune_ids is a single string rather than an array, which must be rejected.
        e.Save(profile,XgtEngine.Obj("tune_ids","usb_suspend"));bool malformed=false;try{e.PrepareBody("quick",profile);}catch{malformed=true;}
        record("malformed custom profile rejected before execution",malformed);
        // 65537 characters is one past 65536; PrepareBody is expected to refuse a profile of this
        // size.
        File.WriteAllText(profile,new string('x',65537));bool oversized=false;try{e.PrepareBody("quick",profile);}catch{oversized=true;}
        record("oversized profile rejected",oversized);
        // Reaching record means PrepareBody did not throw, so the check passes as true.
        e.PrepareBody("restore",profile);record("restore is independent of broken optimization profile",true);
        bool stringGuard=false;try{e.Call("apply",XgtEngine.Obj("confirmed",true,"ids","usb_suspend"));}catch{stringGuard=true;}
        record("string ids cannot be misinterpreted as characters",stringGuard);
        // One restoration error is expected to give state "partial" with failed counted as 1.
        var restoration=XgtEngine.Outcome("restore",XgtEngine.Obj("restoration",XgtEngine.Obj("errors",new [] {"test"})),null,false);
        record("failed restoration is never presented as success",Equals(restoration["state"],"partial") && Convert.ToInt32(restoration["failed"])==1);
        var partial=XgtEngine.Outcome("apply",XgtEngine.Obj("optimization",XgtEngine.Obj("items",new [] {XgtEngine.Obj("ok",false)})),null,false);
        record("partial optimization gets accurate completion state",Equals(partial["state"],"partial"));
        record("cancelled diagnostics get stopped outcome",Equals(XgtEngine.Outcome("bench",null,null,true)["state"],"cancelled"));
        record("incomplete benchmark never reports a full pass",Equals(XgtEngine.Outcome("bench",XgtEngine.Obj("benchmark",XgtEngine.Obj("complete",false)),null,false)["state"],"partial"));
        // Worked case for the comparison: memory goes from 100 to 110 with higher_better, so (110
        // − 100) / 100 × 100 = 10 percent.
        Dictionary<string,object> metricBefore=XgtEngine.Obj("metrics",new[]{XgtEngine.Obj("key","memory","value",100d,"higher_better",true)});
        Dictionary<string,object> metricAfter=XgtEngine.Obj("metrics",new[]{XgtEngine.Obj("key","memory","value",110d,"higher_better",true)},"summary",XgtEngine.Obj("historic",true));
        // Writes into metricAfter: comparison_source, summary.comparison and
        // saved_baseline_summary, which keeps the earlier summary flagged historic.
        e.CompareQuickBenchmarks(metricBefore,metricAfter);
        record("one click compares performance against its own before measurement",Equals(metricAfter["comparison_source"],"本次执行前") && Convert.ToDouble(M(((IEnumerable)M(metricAfter["summary"])["comparison"]).Cast<object>().First())["percent"])==10);
        record("historical baseline reference remains available",Equals(M(metricAfter["saved_baseline_summary"])["historic"],true));
        var barrierStatus=XgtEngine.Obj("busy",false,"cancelled",true,"quick_progress",XgtEngine.Obj("steps",new[]{
            XgtEngine.Obj("status","completed"),XgtEngine.Obj("status","cancelled"),XgtEngine.Obj("status","cancelled")}));
        // One completed step out of three gives 33 rather than 100, even though the run is no
        // longer busy.
        record("cancellation never forces progress to one hundred percent",OneButtonForm.ProgressPercent(barrierStatus)==33);
        barrierStatus["busy"]=true;barrierStatus["cancelled"]=false;
        M(barrierStatus["quick_progress"])["steps"]=new[]{XgtEngine.Obj("status","completed")};
        // One of one step is complete, but the run is still busy, so the result must stay at 99.
        record("running report finalization keeps progress below one hundred",OneButtonForm.ProgressPercent(barrierStatus)==99);
        // Sets the count to 123, then changes the returned snapshot to 0; the next Status must
        // still show 123.
        e.Activity("fixture",123," 项");var liveActivity=M(M(e.Status())["activity"]);liveActivity["count"]=0L;
        record("live activity snapshots cannot mutate engine state",Convert.ToInt64(M(M(e.Status())["activity"])["count"])==123);
        int plans=0,mutations=0;bool checkpoint=false;
        Dictionary<string,object> plan=XgtEngine.Obj("items",new[]{XgtEngine.Obj("id","temp_user","available",true,"name","fixture","note","")});
        // The stubs count Plan calls and each Clean or Apply call. When the overview step
        // finishes, Finished looks for a checkpoint.json under runs that still says running and
        // mentions overview.
        e.QuickTestOperations=new XgtEngine.QuickOperations{Plan=()=>{plans++;return plan;},Overview=()=>XgtEngine.Obj("cpu","fixture"),Before=()=>XgtEngine.Obj("benchmark",metricBefore),After=()=>XgtEngine.Obj("benchmark",metricAfter),Scan=()=>XgtEngine.Obj("items",new object[0]),Clean=ids=>{mutations++;return XgtEngine.Obj("deleted",1,"bytes",512,"errors",new string[0]);},Apply=ids=>{mutations++;return XgtEngine.Obj("items",new object[0]);},Timer=b=>XgtEngine.Obj("active",true),Usb=()=>XgtEngine.Obj("devices",new object[0]),Finished=id=>{if(id=="overview"){checkpoint=Directory.GetFiles(Path.Combine(e.Data,"runs"),"checkpoint.json",SearchOption.AllDirectories).Any(p=>File.ReadAllText(p).Contains("\"state\":\"running\"") && File.ReadAllText(p).Contains("overview"));}}};
        // The run happens in the background, so Wait is needed before reading its status or
        // report.
        e.Call("quick",XgtEngine.Obj("confirmed",true,"cache_ids",new [] {"temp_user"},"tune_ids",new string[0]));
        var status=Wait(e);if(status["error"]!=null)throw new Exception(Convert.ToString(status["error"]));
        record("availability plan evaluated once for one click",plans==1);record("intermediate checkpoint exists before later changes",checkpoint);
        string path=Convert.ToString(status["report_path"]);
        // With one cache id and no tune ids, exactly one mutating call is expected.
        var report=e.Read<Dictionary<string,object>>(path);record("every quick run has a completed machine-readable report",Equals(M(report["outcome"])["state"],"completed")&&mutations==1);
        record("readable report includes actual cleanup and task results",File.ReadAllText(Path.Combine(Path.GetDirectoryName(path),"报告.txt")).Contains("清理文件：1"));
        record("latest result has readable and structured records",File.Exists(Path.Combine(e.Data,"最近结果.txt"))&&File.Exists(Path.Combine(e.Data,"last-run.json")));
        record("final checkpoint records completion",File.ReadAllText(Path.Combine(Path.GetDirectoryName(path),"checkpoint.json")).Contains("\"state\":\"completed\""));
        // The run is cancelled right after the before step, and the reset counter catches any
        // clean or apply that runs after that.
        e.QuickTestOperations.Finished=id=>{if(id=="before")e.Call("cancel",null);};mutations=0;
        e.Call("quick",XgtEngine.Obj("confirmed",true,"cache_ids",new [] {"temp_user"},"tune_ids",new string[0]));
        status=Wait(e);report=e.Read<Dictionary<string,object>>(Convert.ToString(status["report_path"]));
        record("cancellation saves truthful report without later mutations",mutations==0&&Equals(M(report["outcome"])["state"],"cancelled")&&OneButtonForm.ProgressPercent(status)<100);
        // Must not throw; if the earlier cancel were still set, Run would stop here.
        e.CheckCancelled();record("old cancellation does not block later preparation",true);

        // Removes the stubs so the main engine goes back to its own operations.
        e.QuickTestOperations=null;
        using(var failed=new XgtEngine(Path.Combine(e.Data,"blocked-report"))){
            // A plain file named runs stands where the runs folder would be created, so writing
            // the report fails.
            File.WriteAllText(Path.Combine(failed.Data,"runs"),"fixture");int calls=0;
            failed.QuickTestOperations=new XgtEngine.QuickOperations{Plan=()=>{calls++;return plan;}};
            failed.Call("quick",XgtEngine.Obj("confirmed",true));Dictionary<string,object> failedStatus=Wait(failed);
            // Plan was never called, an error is set and no report path is recorded, which shows
            // the run stopped before any planning.
            record("unwritable report location prevents system changes",calls==0&&failedStatus["error"]!=null&&failedStatus["report_path"]==null);
        }
    }
}
