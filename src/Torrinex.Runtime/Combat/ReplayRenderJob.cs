/*
 * Runs replay exports in the background: the foreground saves the replay into a per-job folder
 * under the match archive, writes a JSON status file, and launches a second copy of its own
 * executable whose arguments point at a config file in that folder. The two processes talk only
 * through files. The worker rewrites the status with a fresh heartbeat, while the foreground polls
 * it twice a second and writes a control file carrying a pause flag and an expiry time. Every JSON
 * write goes to a temp file first and then replaces the target. The foreground declares a worker
 * dead if its process is gone, was started at a different time, or has not beaten for three
 * minutes. Quitting is held back until the launch task finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace Torrinex
{
// Renders a saved replay in a second instance of the same executable and polls the status file it writes.
public sealed class ReplayRenderJobs:MonoBehaviour
{
/// <summary>
/// Only a process started with the worker key followed by a value counts as a worker; all other
/// processes act as the foreground.
/// </summary>
static ReplayRenderJob latest;public static bool Worker{get{return !string.IsNullOrEmpty(WorkerPath);}}
/// <summary>
/// Read once at type initialization; null when the key is absent or is the last argument.
/// </summary>
public static string WorkerPath{get;}=Argument(Torrinex.caa.eei.bHy());
public static ReplayRenderJob Latest{get{return latest;}private set{latest=value;}}
/// <summary>
/// The field starts completed, so ReadyToQuit is true until Submit replaces it with a launch task.
/// </summary>
static ReplayRenderJobs instance;static Task preparation=Task.CompletedTask;
public static bool ReadyToQuit{get{return preparation.IsCompleted;}}static bool quitting;double nextPoll;
/// <summary>
/// Unix milliseconds in UTC; every timestamp in the job and control files uses this scale, so
/// differences such as heartbeat age are in milliseconds.
/// </summary>
static string Root{get{return Path.Combine(MatchArchive.Folder,Torrinex.caa.eei.bHS());}}static long Now{get{return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();}}
static string DirectoryFor(ReplayRenderJob job){return Path.Combine(Root,job.id);}
static string Status(ReplayRenderJob job){return Path.Combine(DirectoryFor(job),Torrinex.caa.eei.bHs());}
static string Argument(string key)
{
 // For arguments [exe, key, path], index is 1 and path is returned; for [exe, key] the bounds
 // check yields null.
 string[] args=Environment.GetCommandLineArgs();int index=Array.IndexOf(args,key);
 return index>=0&&index+1<args.Length?args[index+1]:null;
}
public static bool UseBackground{get{return !Worker&&!Application.isEditor;}}
public static void Ensure()
{
 // Repeated calls do nothing once the instance exists, and a worker never creates the foreground
 // poller.
 if(Worker||instance)return;instance=new GameObject(Torrinex.caa.eei.bHT()).AddComponent<ReplayRenderJobs>();
 DontDestroyOnLoad(instance.gameObject);
 Application.wantsToQuit+=WaitForLaunch;
 if(!Directory.Exists(Root))return;
 // Status files are tried newest first, and the first one that parses with a valid id becomes
 // latest, so polling resumes for a job left by an earlier session; unreadable or malformed files
 // are skipped.
 foreach(string file in Directory.GetFiles(Root,Torrinex.caa.eei.bHs(),SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc))
  try{ReplayRenderJob job=JsonUtility.FromJson<ReplayRenderJob>(File.ReadAllText(file));if(job!=null&&ValidId(job.id)){latest=job;return;}}catch(IOException){}catch(ArgumentException){}
}
static bool WaitForLaunch()
{
 // Returning false cancels this quit; the quitting flag ensures only one deferred quit is started
 // however often the user retries.
 if(ReadyToQuit)return true;
 if(!quitting){quitting=true;FinishLaunchThenQuit();}
 return false;
}
static async void FinishLaunchThenQuit()
{
 // Once preparation has ended, successfully or not, Application.Quit runs again and this time
 // WaitForLaunch returns true.
 try{await preparation;}
 catch(Exception error){Debug.LogWarning(Torrinex.caa.eei.ClY()+error.Message);}
 finally{quitting=false;Application.Quit();}
}
/// <summary>
/// Ids must parse as a Guid in the same exact format Submit generates, so only ids in that shape
/// are adopted from disk.
/// </summary>
static bool ValidId(string id){Guid value;return Guid.TryParseExact(id,Torrinex.caa.eei.agL(),out value);}
/// <summary>
/// Readers never see half-written JSON, because the content lands in a temp file first;
/// File.Replace is used when the target exists, since File.Move would throw there.
/// </summary>
static void Write(string path,object value){string temp=path+Torrinex.caa.eei.aGq();File.WriteAllText(temp,JsonUtility.ToJson(value));if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
public static ReplayRenderJob Submit(MatchReplayData data,ReplayRenderJob job)
{
// Only one job can be active at a time.
Ensure();if(latest!=null&&latest.Active)throw new InvalidOperationException(Torrinex.caa.eei.bHt());
// The worker pid stays 0 for now, so Update checks the parent's pid, and processStarted holds the
// parent's start time so that check passes until the worker is launched.
job.id=Guid.NewGuid().ToString(Torrinex.caa.eei.agL());job.parentPid=Process.GetCurrentProcess().Id;job.started=job.heartbeat=Now;
 job.processStarted=new DateTimeOffset(Process.GetCurrentProcess().StartTime.ToUniversalTime()).ToUnixTimeMilliseconds();
 // The export folder is made absolute because the worker is a separate process. The status file is
 // written before saving begins so the job can be polled at once.
 job.folder=Path.GetFullPath(job.folder);Directory.CreateDirectory(DirectoryFor(job));Write(Status(job),job);latest=job;
 // The caller gets the same job object that StartWorker and Update later mutate.
 Task<string> save=MatchArchive.SaveAsync(data,DirectoryFor(job));preparation=StartWorker(job,save);
 return job;
}
// Save the replay file before launching the worker.
static async Task StartWorker(ReplayRenderJob job,Task<string> save)
{
 try
 {
  job.replay=await save;
  // If the cancel marker appears while the replay is still saving, the cancelled state is recorded
  // and no worker is launched.
  if(File.Exists(Path.Combine(DirectoryFor(job),Torrinex.caa.eei.BiP()))){job.state=Torrinex.caa.eei.CfW();job.message=Torrinex.caa.eei.Cdy();Write(Status(job),job);return;}
  string workerProgram=Process.GetCurrentProcess().MainModule.FileName;
  string configPath=Path.Combine(DirectoryFor(job),Torrinex.caa.eei.Cly());
  Write(configPath,job);
  ProcessStartInfo info=new ProcessStartInfo(workerProgram);
  info.UseShellExecute=false;info.CreateNoWindow=true;
  // The paths are passed through Quote so that a path with spaces stays a single argument.
  info.Arguments=Torrinex.caa.eei.ClZ()+Quote(Path.Combine(DirectoryFor(job),Torrinex.caa.eei.Clz()))+Torrinex.caa.eei.CMA()+Quote(configPath);
  // A null from Process.Start is turned into an IOException, so it is recorded as a failure below.
  using(Process process=Process.Start(info)??throw new IOException(Torrinex.caa.eei.CMa()))
  {
   // The worker's pid and start time replace the parent's, so liveness checks in Update now target
   // the worker.
   job.pid=process.Id;job.processStarted=new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds();job.state=Torrinex.caa.eei.OJ();
   job.message=Torrinex.caa.eei.CMB();job.heartbeat=Now;
   // Lowering priority is best effort; if it is refused, the launch still proceeds.
   try{process.PriorityClass=ProcessPriorityClass.BelowNormal;}catch(Exception){}
   Write(Status(job),job);
  }
 }catch(Exception error){
  // Access-denied errors get their own code; everything else shares one.
  ReplayExportFailure.Fail(job,error is UnauthorizedAccessException?Torrinex.caa.eei.BqV():Torrinex.caa.eei.Bqu(),error.ToString());
  try{Write(Status(job),job);}catch(Exception writeError) when(writeError is IOException||writeError is UnauthorizedAccessException){Debug.LogWarning(Torrinex.caa.eei.CMb()+ReplayExportFailure.Reference(job.id)+Torrinex.caa.eei.wV()+writeError);}
 }
}
static string Quote(string path){return Torrinex.caa.eei.ahC()+path.Replace(Torrinex.caa.eei.ahC(),Torrinex.caa.eei.bfC())+Torrinex.caa.eei.ahC();}
public static ReplayRenderJob Find(string id){return latest!=null&&latest.id==id?latest:null;}
// Signal the worker with a control file it checks between frames rather than killing its process.
public static void Cancel(string id){ReplayRenderJob job=Find(id);if(job==null||!job.Active)return;try{File.WriteAllText(Path.Combine(DirectoryFor(job),Torrinex.caa.eei.BiP()),Torrinex.caa.eei.BiP());job.message=Torrinex.caa.eei.bHU();}catch(IOException error){Debug.LogWarning(Torrinex.caa.eei.bHu()+error.Message);}}
void Update()
{
 // Uses real time, so polling continues at 0.5 s intervals even when timeScale is zero.
 if(Time.realtimeSinceStartupAsDouble<nextPoll)return;nextPoll=Time.realtimeSinceStartupAsDouble+0.5;
 ReplayRenderJob job=Latest;if(job==null||!job.Active)return;
 try
 {
  ReplayRenderJob status=JsonUtility.FromJson<ReplayRenderJob>(File.ReadAllText(Status(job)));
  // A file holding another id, or nothing, is ignored for this tick.
  if(status?.id!=job.id)return;
  job.pid=status.pid;job.processStarted=status.processStarted;job.state=status.state;job.progress=status.progress;job.message=status.message;job.output=status.output;
  job.heartbeat=status.heartbeat;job.errorCode=status.errorCode;
  // If the worker already reported a non-active state, no liveness or pause handling is needed.
  if(!job.Active)return;
  bool processAlive;
  // A start time within 1000 ms guards against a reused pid: if processStarted is 1,000,000 and
  // the process with that pid started at 1,005,000, the difference is 5000, so the job is treated
  // as dead.
  try{using(Process process=Process.GetProcessById(job.pid==0?job.parentPid:job.pid))processAlive=!process.HasExited&&Math.Abs(new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds()-job.processStarted)<1000;}
  catch(ArgumentException){processAlive=false;}
  if(!processAlive){ReplayExportFailure.Fail(job,Torrinex.caa.eei.bHV(),Torrinex.caa.eei.bHv());Write(Status(job),job);return;}
  // If the last heartbeat is more than 180,000 ms old, the worker is killed only when it is still
  // the same process, and the job is marked failed either way.
  if(job.pid>0&&Now-job.heartbeat>180000){using(Process process=Process.GetProcessById(job.pid))if(Math.Abs(new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds()-job.processStarted)<1000)process.Kill();ReplayExportFailure.Fail(job,Torrinex.caa.eei.bHW(),Torrinex.caa.eei.bHw());Write(Status(job),job);return;}
  Courtyard court=FindFirstObjectByType<Courtyard>();
  // Ask the worker to pause during an unfinished online duel or while the menu is closed.
  bool pause=court!=null&&court.Trials!=null&&((court.Networked&&court.Trials.Duel&&!court.Trials.Match.Finished)||(court.Menu!=null&&!court.Menu.IsOpen));
  // The control entry expires 3000 ms later, so if the foreground stops writing, Paused turns
  // false and the worker resumes.
  Write(Path.Combine(DirectoryFor(job),Torrinex.caa.eei.bHX()),new ReplayRenderControl{pause=pause,until=Now+3000});
 }
 catch(IOException error){Debug.LogWarning(Torrinex.caa.eei.bHx()+error.Message);}
 catch(UnauthorizedAccessException error){Debug.LogWarning(Torrinex.caa.eei.bHx()+error.Message);}
 catch(ArgumentException error){Debug.LogWarning(Torrinex.caa.eei.bHx()+error.Message);}
 catch(System.ComponentModel.Win32Exception error){Debug.LogWarning(Torrinex.caa.eei.bHx()+error.Message);}
}
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
static void Boot()
{
 // When the probe is requested, neither role starts.
 if(CollectionDeliveryProbe.Requested)return;
 if(Worker){new GameObject(Torrinex.caa.eei.bHY()).AddComponent<ReplayRenderWorker>();return;}
 // A non-worker in batch mode never gets the foreground poller.
 if(!Application.isBatchMode)Ensure();
}
internal static void SaveWorkerStatus(string directory,ReplayRenderJob job)
{
 // Each status save refreshes the heartbeat that Update's 180-second check measures.
 job.heartbeat=Now;Write(Path.Combine(directory,Torrinex.caa.eei.bHs()),job);
}
internal static bool Paused(string directory)
{
 // A missing or unreadable control file means not paused.
 try{ReplayRenderControl control=JsonUtility.FromJson<ReplayRenderControl>(File.ReadAllText(Path.Combine(directory,Torrinex.caa.eei.bHX())));return control.pause&&control.until>Now;}
 catch(IOException){return false;}catch(ArgumentException){return false;}
}}
// Worker process entry: loads the saved replay, disables the live scene and exports it while reporting status.
public sealed class ReplayRenderWorker:MonoBehaviour
{
ReplayRenderJob job;string directory;MatchReplayViewer viewer;double nextStatus;
public static bool PauseRequested{get;private set;}
IEnumerator Start()
{
 // Background running lets the export continue while the window is unfocused; the two yields give
 // the scene frames to finish starting up.
 Application.runInBackground=true;yield return null;yield return null;
 try
 {
  directory=Path.GetDirectoryName(ReplayRenderJobs.WorkerPath);
  job=JsonUtility.FromJson<ReplayRenderJob>(File.ReadAllText(ReplayRenderJobs.WorkerPath));
  Guid workerId;
  // The config must hold a valid id that matches the name of its own folder, or the worker fails.
  if(job==null||!Guid.TryParseExact(job.id,Torrinex.caa.eei.agL(),out workerId)||Path.GetFileName(directory)!=job.id)
   throw new IOException(Torrinex.caa.eei.CMC());
  Courtyard court=FindFirstObjectByType<Courtyard>()??throw new IOException(Torrinex.caa.eei.CMc());
  if(job.graphics!=null)DisplayPreferences.Preview(job.graphics);
  court.ApplyTimeOfDay(job.timeOfDay);
  // Cameras, court behaviours, canvases, physics stepping and audio are shut off so that the live
  // game does not run alongside the export.
  foreach(Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))camera.enabled=false;
  foreach(MonoBehaviour behaviour in court.GetComponentsInChildren<MonoBehaviour>())behaviour.enabled=false;
  foreach(Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))canvas.enabled=false;
  Physics.simulationMode=SimulationMode.Script;
  foreach(AudioSource source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))source.Stop();
  viewer=new GameObject(Torrinex.caa.eei.CMD()).AddComponent<MatchReplayViewer>();
  viewer.Build(MatchArchive.Load(job.replay),court);
  viewer.Directed=true;viewer.ExportDirectory=job.folder;
  // The worker records its own pid and start time, which the foreground compares on every poll.
  job.pid=Process.GetCurrentProcess().Id;job.processStarted=new DateTimeOffset(Process.GetCurrentProcess().StartTime.ToUniversalTime()).ToUnixTimeMilliseconds();
  job.state=Torrinex.caa.eei.bHq();job.message=Torrinex.caa.eei.CMd();ReplayRenderJobs.SaveWorkerStatus(directory,job);
 }
 catch(Exception error){Fail(error,Torrinex.caa.eei.bHV());yield break;}

 // Finish look preparation before the frame clock starts.
 double preparationTimeout=Time.realtimeSinceStartupAsDouble+90;
 // Waits at most 90 s of real time, honouring cancel, and saves status every 0.5 s so the
 // heartbeat stays fresh during preparation.
 while(viewer.PreparingLooks)
 {
  if(File.Exists(Path.Combine(directory,Torrinex.caa.eei.BiP()))){job.state=Torrinex.caa.eei.CfW();job.message=Torrinex.caa.eei.CME();ReplayRenderJobs.SaveWorkerStatus(directory,job);Application.Quit(0);yield break;}
  if(Time.realtimeSinceStartupAsDouble>preparationTimeout){Fail(new IOException(Torrinex.caa.eei.CMe()),Torrinex.caa.eei.Bqq());yield break;}
  if(Time.realtimeSinceStartupAsDouble>=nextStatus){nextStatus=Time.realtimeSinceStartupAsDouble+0.5;try{ReplayRenderJobs.SaveWorkerStatus(directory,job);}catch(IOException){}}
  yield return null;
 }
 try
 {
  if(viewer.LookPreparationFailed)throw new IOException(Torrinex.caa.eei.CMF());
  viewer.StartRenderJob(job);
  Application.targetFrameRate=30;job.state=Torrinex.caa.eei.OJ();ReplayRenderJobs.SaveWorkerStatus(directory,job);
 }
 catch(Exception error){Fail(error,viewer.LookPreparationFailed?Torrinex.caa.eei.Bqq():Torrinex.caa.eei.Bqu());yield break;}
 while(viewer.Exporting){
  try
  {
   if(File.Exists(Path.Combine(directory,Torrinex.caa.eei.BiP())))viewer.CancelExport();
   PauseRequested=ReplayRenderJobs.Paused(directory);
   Time.timeScale=PauseRequested?0:1;
   // At 30 fps each rendered frame advances game time by exactly 1/30 s regardless of render
   // speed; pausing sets both the time scale and the step to zero.
   Time.captureDeltaTime=PauseRequested?0:1f/job.fps;
   Application.targetFrameRate=PauseRequested?10:30;
   // The status is saved at most every 0.5 s, and a failed write is skipped until the next
   // interval.
   if(Time.realtimeSinceStartupAsDouble>=nextStatus){nextStatus=Time.realtimeSinceStartupAsDouble+0.5;job.state=PauseRequested?Torrinex.caa.eei.lo():Torrinex.caa.eei.OJ();job.progress=viewer.ExportProgress;job.message=PauseRequested?Torrinex.caa.eei.CMG():Torrinex.caa.eei.CMf();try{ReplayRenderJobs.SaveWorkerStatus(directory,job);}catch(IOException){}}
  }
  catch(Exception error){
   viewer.CancelExport();
   Fail(error,Torrinex.caa.eei.bHV());yield break;
  }
  yield return null;
 }
 job.output=viewer.LastExportPath;job.progress=viewer.ExportProgress;
 // An output path means success; otherwise the cancel marker decides between cancelled and failed.
 job.state=job.output!=null?Torrinex.caa.eei.BXx():File.Exists(Path.Combine(directory,Torrinex.caa.eei.BiP()))?Torrinex.caa.eei.CfW():Torrinex.caa.eei.bgb();
 job.message=viewer.Notice;job.errorCode=viewer.LastExportErrorCode;
 // A failure that the viewer left without an error code gets a generic code and message.
 if(job.state==Torrinex.caa.eei.bgb()&&string.IsNullOrEmpty(job.errorCode))ReplayExportFailure.Fail(job,Torrinex.caa.eei.CMg(),viewer.Notice??Torrinex.caa.eei.CMH());
 // A failed job exits with code 1; success or cancellation exits with 0.
 ReplayRenderJobs.SaveWorkerStatus(directory,job);Application.Quit(job.state==Torrinex.caa.eei.bgb()?1:0);
}
// Leave a failure status for the foreground to read, then quit.
void Fail(Exception error,string code="REX-WORKER")
{
 // A null job means the config was never read, so there is no status to write and the error is
 // only logged.
 if(job!=null)
 {
  ReplayExportFailure.Fail(job,error is UnauthorizedAccessException?Torrinex.caa.eei.BqV():code,error.ToString());
  try{ReplayRenderJobs.SaveWorkerStatus(directory,job);}catch(IOException){}
 }
 else Debug.LogError(Torrinex.caa.eei.bHZ()+error);
 Application.Quit(1);
}
}
/// <summary>
/// JsonUtility data shapes whose initializers supply the values left in place when a field is
/// absent from the JSON, such as winner -1 and two-element name and account arrays.
/// </summary>
[Serializable]public sealed class RestoreLibraryReply{public int http,retryAfter;public string error=Torrinex.caa.eei.E(),cursor=Torrinex.caa.eei.E();public List<RestoreMatch> matches=new List<RestoreMatch>();}
[Serializable]public sealed class RestoreMatch{public string matchId=Torrinex.caa.eei.E(),createdUtc=Torrinex.caa.eei.E(),ruleset=Torrinex.caa.eei.E(),availability=Torrinex.caa.eei.E(),sha256=Torrinex.caa.eei.E(),file=Torrinex.caa.eei.E(),perspective=Torrinex.caa.eei.E();public string[] names=new[]{Torrinex.caa.eei.E(),Torrinex.caa.eei.E()},accounts=new[]{Torrinex.caa.eei.E(),Torrinex.caa.eei.E()};public int[] score=new int[2];public int field,etaSeconds,winner=-1;public bool complete;public float duration;public long bytes;}
[Serializable]public sealed class RestoreReply{public int http,retryAfter,etaSeconds;public long bytes;public string error=Torrinex.caa.eei.E(),status=Torrinex.caa.eei.E(),url=Torrinex.caa.eei.E(),sha256=Torrinex.caa.eei.E(),file=Torrinex.caa.eei.E(),perspective=Torrinex.caa.eei.E();}
[Serializable]public sealed class RestoredFile{public string file=Torrinex.caa.eei.E(),sha256=Torrinex.caa.eei.E(),matchId=Torrinex.caa.eei.E(),restoredUtc=Torrinex.caa.eei.E();}
[Serializable]internal sealed class RestoreLedgerState{public List<RestoredFile> files=new List<RestoredFile>();public int version=1;}
}
