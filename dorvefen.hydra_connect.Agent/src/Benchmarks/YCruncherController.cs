/*
 * Keeps one shared state record, a bounded log and a change counter under _sync, and every visible
 * change increments _sequence so readers can spot updates. Refresh checks the installation and
 * core layout on a background task and publishes whether runs are possible. Execute either renews
 * or stops the active run, or validates a new request and starts Run on a long-running task. Run
 * writes the configuration, starts the verified binary pinned to the chosen cores and feeds its
 * output to AcceptLine while the watchdog guards time, lease and memory.
 * AcceptLine turns tool output into the current test, pass lines, iteration counts and error
 * flags, and can request a stop. DisposeAsync blocks further work, stops any active run and waits
 * for the worker.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal sealed partial class YCruncherController:IAsyncDisposable {
 private ICb23Controller _cb23;
 private readonly YCruncherRuntime _runtime;
 private readonly TimeProvider _timeProvider;
 private readonly Action<TimeSpan> _wait;
 private readonly object _sync=new();
 /// <summary>
 /// Replaced as a whole with `with` copies; GetState adds the current sequence and log lines to the
 /// copy it returns.
 /// </summary>
 private YCruncherStateMessage _state;
 /// <summary>
 /// Capped at 200 entries by AddLineLocked and cleared at each start.
 /// </summary>
 private readonly Queue<string>_lines=new();
 private IYCruncherProcess?_job;
 private YCruncherWatchdog?_watchdog;
 private Task?_worker;
 private bool _disposed,_suspended,_cancelStart;
 private string? _stopReason;
 private long _sequence;
 /// <summary>
 /// True when some tests, but not all, have AVX disabled; for example 1 of 3 gives true, and 3 of 3
 /// gives false. While it is true, iteration lines are not counted.
 /// </summary>
 private bool _mixedAvx;
 /// <summary>
 /// Names of tests that printed a pass line in the current run; cleared at each start.
 /// </summary>
 private readonly HashSet<string>_phasePassed=new(StringComparer.Ordinal);
 public YCruncherController(ICb23Controller cb23,YCruncherRuntime? runtime=null,TimeProvider? timeProvider=null,Action<TimeSpan>? wait=null){
  _cb23=cb23;
  _runtime=runtime??new YCruncherRuntime();
  _timeProvider=timeProvider??TimeProvider.System;
  _wait=wait??(delay=>Thread.Sleep(delay));
  // Stays "checking" until a Refresh worker publishes its result.
  _state=YCruncherStateMessage.Empty("checking");
 }
 /// <summary>
 /// Starts from a given state; lets tests reach run states without the binaries.
 /// </summary>
 internal YCruncherController(ICb23Controller cb23,YCruncherStateMessage state):this(cb23){_state=state;}
 internal bool IsRunning{get{lock(_sync) return Active(_state.State);}}
 private static bool Active(string state)=>state is "starting" or "running" or "stopping";
 /// <summary>
 /// Returns a copy, so callers never see later changes.
 /// </summary>
 internal YCruncherStateMessage GetState(){lock(_sync) return _state with{Sequence=_sequence,LogLines=_lines.ToArray()};}
 internal YCruncherStateMessage GetReadinessState(){
  lock(_sync){
   // GetState takes _sync again, which works because Monitor locks are reentrant.
   var state=GetState();
   // Unavailable states and active runs are returned as they are, without a memory query.
   if(!state.Available||Active(state.State)) return state;
   // A zero limit or a failed query marks the state unavailable, but State and Code are only
   // replaced when no RunId is set, so a finished run's outcome stays visible.
   try{
    var memory=_runtime.ReadMemory();
    var maximumMemory=YCruncherPolicy.MaximumMemory(memory.Total,memory.Available,memory.CommitAvailable);
    return state with{Available=maximumMemory>0,MaximumMemoryBytes=maximumMemory,TotalMemoryBytes=memory.Total,State=state.RunId is null&&maximumMemory==0?"unavailable":state.State,Code=state.RunId is null&&maximumMemory==0?"insufficient_memory":state.Code};
   }catch(Win32Exception){return state with{Available=false,MaximumMemoryBytes=0,State=state.RunId is null?"unavailable":state.State,Code=state.RunId is null?"memory_query_failed":state.Code};}
  }
 }
 internal void Refresh(string appPack){
  lock(_sync){
   // At most one check runs at a time, and none runs while disposed, suspended or running.
   if(_disposed||_suspended||Active(_state.State)||(_worker is not null&&!_worker.IsCompleted)) return;
   _worker=Task.Run(()=>{
    // With the feature off, the state stays "checking".
    if(!AgentBuild.YCruncherControlEnabled) return;
    YCruncherInstallation? installation=null;
    // Installation failures publish an empty state; only allow-listed InvalidDataException
    // messages pass through as the code.
    try{installation=new YCruncherInstallation(appPack);}catch(InvalidDataException ex){lock(_sync){if(!_disposed&&!Active(_state.State))_state=YCruncherStateMessage.Empty(SafeFailureCode(ex,"check_failed"));}return;}catch(IOException){lock(_sync){if(!_disposed&&!Active(_state.State))_state=YCruncherStateMessage.Empty("check_failed");}return;}
    // Released on every way out, so the binaries are never left locked.
    using var owned=installation;
    // A failed query gives a count of 0, which is passed on to Build.
    uint coreCount;try{coreCount=_runtime.PhysicalCoreCount();}catch(Win32Exception){coreCount=0;}
    using var topology=_runtime.Topology();
    // The checked cast throws if the count exceeds int.MaxValue.
    var mapping=YCruncherTopology.Build(topology,checked((int)coreCount));
    if(mapping.Groups.Count>1) mapping=YCruncherTopology.WithinGroup(mapping);
    var cores=YCruncherPolicy.Schedule(mapping.Groups,0);
    // When scheduling finds nothing although cores exist, each processor gets its CpuSetId from
    // Correlate by (group, number), or 0 when absent, and all processors are scheduled as one
    // group.
    var legacy=cores.Count==0&&mapping.Cores.Count>0;
    if(legacy){
     var correlation=_runtime.Correlate(cpusets:Array.Empty<uint>());
     var logical=mapping.Cores.SelectMany(c=>c.Processors.Select(p=>p with{CpuSetId=checked((ushort)(correlation.TryGetValue((p.Group,p.Number),out var id)?id:0))}));
     cores=YCruncherPolicy.Schedule([logical],0);
    }
    // Cores with more than one processor are capped at 2 threads (4 becomes 2); single-processor
    // cores keep their value.
    cores=cores.Select(c=>c with{RecommendedThreads=c.Processors.Count>1?Math.Min(2,c.RecommendedThreads):c.RecommendedThreads}).ToArray();
    var available=cores.Count>0&&installation is not null;
    lock(_sync){
     // Checked again because a run may have started while the lock was released, and its state
     // must not be overwritten.
     if(_disposed||Active(_state.State)) return;
     // Memory fields are zeroed here; GetReadinessState computes them on each call.
     _state=_state with{Available=available,State=available?"idle":"unavailable",Code=available?"ready":"check_failed",Cores=cores,TotalMemoryBytes=0,MaximumMemoryBytes=0,TotalPhysicalCores=checked((int)coreCount),TotalLogicalProcessors=mapping.Cores.SelectMany(c=>c.Processors).Count(),Version=installation?.Version,AvxCapabilities=installation?.Capabilities,SupportedTests=installation?.SupportedTests??Array.Empty<string>()};
     _sequence++;
    }
   });
  }
 }
 /// <summary>
 /// The &amp;&amp; short-circuits, so _suspended is set, and true returned, only when the
 /// controller is idle.
 /// </summary>
 internal bool TrySuspendStartsForUpdate(){lock(_sync) return !(_disposed||_suspended||Active(_state.State))&&(_suspended=true);}
 internal void ResumeStartsAfterUpdateFailure(){lock(_sync)_suspended=false;}
 internal YCruncherResultMessage Execute(YCruncherCommandMessage request,string appPack){
  if(!AgentBuild.YCruncherControlEnabled||!request.IsValid()) return YCruncherResultMessage.Create(request.CommandId,false,"invalid_command");
  lock(_sync){
   if(_disposed) return YCruncherResultMessage.Create(request.CommandId,false,"client_stopping");
   // Renew and stop need the active run's id; renew moves the watchdog deadline using the current
   // timestamp.
   if(request.Action is "renew" or "stop"){
    if(_state.RunId!=request.RunId||!Active(_state.State)) return YCruncherResultMessage.Create(request.CommandId,false,"run_mismatch");
    if(request.Action=="renew") _watchdog?.Renew(_timeProvider.GetTimestamp());
    else RequestStopLocked("stopped");
    return YCruncherResultMessage.Create(request.CommandId,true,"accepted",_state.RunId);
   }
   // Checked after renew and stop, so a suspension blocks only new starts.
   if(_suspended) return YCruncherResultMessage.Create(request.CommandId,false,"update_pending");
   var task=_worker;
   // Also busy while a Refresh check or a finishing run's worker is still going.
   if(Active(_state.State)||(task is not null&&!task.IsCompleted)) return YCruncherResultMessage.Create(request.CommandId,false,"busy");
   if(!_state.Available) return YCruncherResultMessage.Create(request.CommandId,false,"unavailable");
   if(!YCruncherTests.SupportsSettings(request.Settings,_state.AvxCapabilities)) return YCruncherResultMessage.Create(request.CommandId,false,"invalid_command");
   YCruncherMemory memory;
   try{
    memory=_runtime.ReadMemory();
    // Recomputes the same limit that GetReadinessState reports, against current memory figures.
    if(request.Settings.MemoryBytes>YCruncherPolicy.MaximumMemory(memory.Total,memory.Available,memory.CommitAvailable))return YCruncherResultMessage.Create(request.CommandId,false,"insufficient_memory");
   }catch(Win32Exception){return YCruncherResultMessage.Create(request.CommandId,false,"memory_query_failed");}
   // If the other controller refuses to suspend its starts, no run begins.
   if(!_cb23.TrySuspendStartsForUpdate()) return YCruncherResultMessage.Create(request.CommandId,false,"benchmark_busy");
   // Arrays are copied and test names normalized, so the run does not share lists with the
   // request.
   var run=request.Settings with{Tests=request.Settings.Tests.Select(YCruncherTests.Normalize).ToArray(),CoreIds=request.Settings.CoreIds.ToArray(),AvxDisabledTests=request.Settings.AvxDisabledTests?.Select(YCruncherTests.Normalize).ToArray()};
   _mixedAvx=run.AvxDisabledTests is{Count:>0}&&run.AvxDisabledTests.Count<run.Tests.Count;_phasePassed.Clear();
   _lines.Clear();_cancelStart=false;_stopReason=null;
   // The total memory read just above; the stored state holds 0 (Refresh zeroes it).
   _watchdog=new YCruncherWatchdog(_timeProvider.GetTimestamp(),run.SecondsTotal,memory.Total,_timeProvider);
   // The command id becomes RunId, which later renew and stop requests must match.
   _state=_state with{State="starting",Code="validating",RunId=request.CommandId,StartedUtc=_timeProvider.GetUtcNow(),CompletedUtc=null,CurrentTest=null,Iterations=0,ErrorDetected=false,Settings=run};
   AddLineLocked("Y-CRUNCHER START REQUESTED");
   // Cores are read under the lock; LongRunning gives Run its own thread.
   var expectedCores=_state.Cores;_worker=Task.Factory.StartNew(()=>Run(run,appPack,expectedCores),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
   return YCruncherResultMessage.Create(request.CommandId,true,"accepted",request.CommandId);
  }
 }
 /// <summary>
 /// Only known failure codes are exposed; any other message gives the stage name.
 /// </summary>
 private static string SafeFailureCode(Exception exception,string stage) => exception is InvalidDataException{Message:"feature_disabled" or "topology_changed" or "invalid_topology" or "invalid_settings" or "app_pack_not_configured" or "phase_result_unverified" or "installation_path_unsafe" or "installation_hash_mismatch" or "unsupported_cpu" or "instruction_mode_unavailable" or "invalid_core" or "processor_group_mapping_unverified" or "insufficient_memory" or "configuration_path_unsafe"} ? exception.Message : stage;
 /// <summary>
 /// Caller must hold _sync. ??= keeps the first stop reason, and a failed Stop leaves the state at
 /// stopping with code stop_failed.
 /// </summary>
 private void RequestStopLocked(string reason){_cancelStart=true;_stopReason??=reason;_state=_state with{State="stopping",Code=reason};_sequence++;try{_job?.Stop();}catch(Win32Exception){_state=_state with{Code="stop_failed"};}}
 /// <summary>
 /// With no run id, lines are accepted whatever the run state.
 /// </summary>
 internal void AcceptLine(string raw)=>AcceptLine(raw,null);
 private void AcceptLine(string raw,string? runId){
  var text=raw.Trim();
  // "Running BBP: Passed Test Speed: 1.23 * 10^9 bits / sec" yields BBP, 1.23, 9 and bits; a bare
  // "Running BBP:" only sets the current test. A match that takes over 20 ms throws
  // RegexMatchTimeoutException.
  var m=Regex.Match(text,@"^Running (BKT|BBP|SFTv4|SNT|SVT|FFTv4|NTT63|N63|VSTv3|VT3):(?:\s*Passed\s+Test Speed:\s*([0-9.]+) \* 10\^([0-9]{1,2})\s+(bits|terms) / sec)?$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(20));
  lock(_sync){
   // Lines for another run, or arriving after the run ends, are dropped.
   if(runId is not null&&(_state.RunId!=runId||!Active(_state.State))) return;
   if(m.Success){
    var name=YCruncherTests.Normalize(m.Groups[1].Value);
    if(_state.CurrentTest!=name){_state=_state with{CurrentTest=name};_sequence++;}
    if(m.Groups[2].Success){ _phasePassed.Add(name);AddLineLocked($"{name}: PASS - {m.Groups[2].Value} * 10^{m.Groups[3].Value} {m.Groups[4].Value} / sec");return; }
   }else{
    var iteration=Regex.Match(text,@"^Iteration: ([0-9]{1,9})\s+Total Elapsed Time: [0-9.]+ seconds\s+\( [0-9.]+ minutes \)$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(20));
    if(iteration.Success){
     // "Iteration: 3  Total Elapsed Time: 120.5 seconds  ( 2.008 minutes )" sets Iterations to 3;
     // nine digits always fit in int.
     if(!_mixedAvx){_state=_state with{Iterations=int.Parse(iteration.Groups[1].Value,System.Globalization.CultureInfo.InvariantCulture)};AddLineLocked("COMPLETED PASSES: "+iteration.Groups[1].Value);return;}
    }else{
     var looksLikeComputationError=text is "ERROR: Computation error."or"ERROR: Stress test failed."or"FAIL"or"Exception Encountered: ConvolutionFailedException"or"Exception Encountered: StressTestFailedException"
      ||Regex.IsMatch(text,@"^Running (BKT|BBP|SFTv4|SNT|SVT|FFTv4|NTT63|N63|VSTv3|VT3):\s*Failed(?:\s+Test Speed:\s*[0-9.]+ \* 10\^[0-9]{1,2}\s+(?:bits|terms) / sec)?$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(20))
      ||Regex.IsMatch(text,@"^Stress test failed with [1-9][0-9]{0,8} errors?\.$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(20));
     if(looksLikeComputationError){
      _state=_state with{ErrorDetected=true};
      // Logged once while an earlier entry is still among the last 200.
      if(!_lines.Contains("COMPUTATION ERROR")) AddLineLocked("COMPUTATION ERROR");
      // ErrorDetected is set even when no run is active, but a stop is only requested during one.
      if(Active(_state.State)){RequestStopLocked("computation_error");return;}
     }else{
      var logical=Regex.Match(text,@"^Error\(s\) encountered on logical core ([0-9]{1,4})\.$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(20));
      if(logical.Success){_state=_state with{ErrorDetected=true};AddLineLocked("COMPUTATION ERROR ON LOGICAL CORE: "+logical.Groups[1].Value);if(Active(_state.State))RequestStopLocked("computation_error");}
     }
    }
   }
  }
 }
 /// <summary>
 /// Runs on its own thread until the run ends. The cores are checked against the current topology,
 /// then each phase (AVX tests with the verified binary, AVX-disabled tests with the verified SSE3
 /// binary) is started in turn; a mixed run repeats its phases, one pass each, until a stop reason
 /// ends it. The first stop reason, or the failure, decides the final state, and the CB23 starts
 /// suspended by Execute are resumed.
 /// </summary>
 private void Run(YCruncherSettings settings,string appPack,IReadOnlyList<YCruncherCore> expectedCores){
  string? runId;lock(_sync)runId=_state.RunId;
  var code="process_failed";
  try{
   var processors=SelectProcessors(settings,expectedCores);
   var disabled=settings.AvxDisabledTests??[];
   var phases=new[]{(Tests:settings.Tests.Except(disabled).ToArray(),DisableAvx:false),(Tests:settings.Tests.Intersect(disabled).ToArray(),DisableAvx:true)}.Where(p=>p.Tests.Length>0).ToArray();
   do foreach(var(tests,disableAvx)in phases){code=RunPhase(settings,appPack,runId!,tests,disableAvx,processors);if(code!="completed")break;}
   while(_mixedAvx&&code=="completed");
  }catch(Exception ex)when(ex is InvalidDataException or IOException or UnauthorizedAccessException or Win32Exception){code=SafeFailureCode(ex,"process_failed");}
  finally{
   lock(_sync){
    _job=null;
    var final=_stopReason??code;
    _state=_state with{State=final is "completed" or "time_limit" or "stopped"?"completed":"failed",Code=final,CompletedUtc=_timeProvider.GetUtcNow()};
    var line="Y-CRUNCHER "+final.ToUpperInvariant();
    AddLineLocked(YCruncherTests.IsSafeLogLine(line)?line:"Y-CRUNCHER FAILED");
   }
   _cb23.ResumeStartsAfterUpdateFailure();
  }
 }
 /// <summary>
 /// The expected cores must still be cores of the current topology, every requested id one of
 /// them, and the chosen processors (one per core, or up to RecommendedThreads with SMT) in one
 /// processor group with known CPU sets.
 /// </summary>
 private List<YCruncherLogicalProcessor> SelectProcessors(YCruncherSettings settings,IReadOnlyList<YCruncherCore> expectedCores){
  uint coreCount;try{coreCount=_runtime.PhysicalCoreCount();}catch(Win32Exception){coreCount=0;}
  using(var topology=_runtime.Topology()){
   var current=YCruncherTopology.Build(topology,checked((int)coreCount)).Cores.Select(c=>string.Join(' ',c.Processors.Select(p=>(p.Group,p.Number)))).ToHashSet();
   if(!expectedCores.All(c=>current.Contains(string.Join(' ',c.Processors.Select(p=>(p.Group,p.Number)))))) throw new InvalidDataException("topology_changed");
  }
  var processors=new List<YCruncherLogicalProcessor>();
  foreach(var id in settings.CoreIds){
   var core=expectedCores.FirstOrDefault(c=>c.Id==id)??throw new InvalidDataException("invalid_core");
   processors.AddRange(core.Processors.Take(settings.Smt?Math.Max(1,core.RecommendedThreads):1));
  }
  if(processors.Select(p=>p.Group).Distinct().Count()!=1||processors.Any(p=>p.CpuSetId==0)) throw new InvalidDataException("processor_group_mapping_unverified");
  return processors;
 }
 /// <summary>
 /// One process: opens and keeps locked the verified binaries, writes the configuration, starts
 /// the process and polls the watchdog until the process exits. Returns "completed" or the stop
 /// or failure code.
 /// </summary>
 private string RunPhase(YCruncherSettings settings,string appPack,string runId,string[] tests,bool disableAvx,List<YCruncherLogicalProcessor> processors){
  using var installation=new YCruncherInstallation(appPack,disableAvx);
  if(!disableAvx&&settings.AvxDisabledTests is not null&&!installation.UsesAvx) throw new InvalidDataException("instruction_mode_unavailable");
  // A mixed run's phase runs each of its tests once; otherwise the run's own total applies.
  var configuration=WriteConfiguration(runId,settings,tests,processors,_mixedAvx?settings.SecondsPerTest*tests.Length:settings.SecondsTotal);
  try{
   IYCruncherProcess process;
   lock(_sync){
    if(_cancelStart) return _stopReason??"stopped";
    _phasePassed.Clear();
    foreach(var test in tests) AddLineLocked($"{test}: AVX {(installation.UsesAvx?"ON":"OFF")}");
    _job=process=_runtime.Start(installation.ExecutablePath,configuration,processors.Select(p=>(uint)p.CpuSetId).ToArray(),line=>AcceptLine(line,runId));
    if(_state.State=="starting"){_state=_state with{State="running",Code="running"};AddLineLocked("Y-CRUNCHER RUNNING");}
   }
   using(process){
    while(!process.HasExited){
     _wait(TimeSpan.FromMilliseconds(500));
     string? reason;
     try{var available=_runtime.ReadMemory().Available;lock(_sync)reason=_watchdog?.Check(_timeProvider.GetTimestamp(),available);}catch(Win32Exception){reason="monitor_failed";}
     if(reason is not null)lock(_sync)if(_stopReason is null)RequestStopLocked(reason);
    }
    var exit=process.WaitForExit();
    lock(_sync){
     _job=null;
     AddLineLocked("PROCESS EXIT CODE: "+(uint)exit);
     if(_stopReason is not null) return _stopReason;
     if(exit!=0) return "process_failed";
     // A mixed run counts no iterations, so each test of the phase must have passed.
     if(_mixedAvx&&!tests.All(_phasePassed.Contains)) throw new InvalidDataException("phase_result_unverified");
    }
    return "completed";
   }
  }finally{File.Delete(configuration);}
 }
 /// <summary>
 /// Writes the stress-test configuration into the agent's folder under the user's temporary
 /// folder, which must not be a reparse point.
 /// </summary>
 private static string WriteConfiguration(string runId,YCruncherSettings settings,string[] tests,List<YCruncherLogicalProcessor> processors,int secondsTotal){
  var folder=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),AgentBuild.DataDirectoryName)).FullName;
  if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("configuration_path_unsafe");
  var path=Path.Combine(folder,$"ycruncher-{runId}.cfg");
  using var writer=new StreamWriter(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None));
  writer.Write($$"""
   {
       Action : "StressTest"
       StressTest : {
           AllocateLocally : "true"
           LogicalCores : [{{string.Join(' ',processors.Select(p=>p.Number))}}]
           TotalMemory : {{settings.MemoryBytes}}
           SecondsPerTest : {{settings.SecondsPerTest}}
           SecondsTotal : {{secondsTotal}}
           StopOnError : "true"
           Tests : [{{string.Join(' ',tests.Select(t=>$"\"{t}\""))}}]
       }
   }

   """);
  return path;
 }
 /// <summary>
 /// Caller must hold _sync. Lines that are not safe log lines are dropped.
 /// </summary>
 private void AddLineLocked(string line){
  if(!YCruncherTests.IsSafeLogLine(line)) return;
  _lines.Enqueue(line);
  while(_lines.Count>200)
   _lines.Dequeue();
  _sequence++;
 }
 /// <summary>
 /// _disposed is set first so Refresh and Execute refuse new work; the wait happens outside the
 /// lock so the worker can still take _sync.
 /// </summary>
 public async ValueTask DisposeAsync(){Task? worker;lock(_sync){_disposed=true;if(Active(_state.State))RequestStopLocked("client_stopping");worker=_worker;}if(worker is not null)await worker.ConfigureAwait(false);}
}
