/*
 * Drives an external FFmpeg process by piping raw RGB24 or RGBA32 frames into its standard input
 * and producing an MP4, MOV or GIF file. The constructor validates the settings, locates the
 * executable, builds the command line and starts the process, which writes to a hidden temporary
 * file beside the output. Frames arrive either directly through WriteFrameAsync or through
 * RentFrame and QueueFrame, where one background writer loop drains a bounded queue and recycles
 * written buffers. All mutable state is guarded by one lock, and the busy, writerRunning and
 * completing flags keep the two write paths and completion from overlapping. CompleteAsync waits
 * for queued frames, closes the input, checks the exit code and output, then moves the temporary
 * file into place. Write and finish failures, cancellation and Abort all go through Finish, which
 * kills FFmpeg and schedules cleanup that deletes the temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
#pragma warning disable S1135, S6667
namespace Torrinex
{
/// <summary>Streams RGB24/RGBA32 frames into an FFmpeg process.</summary>
public sealed class ReplayVideoEncoder : IDisposable
{
    public enum VideoFormat { Mp4=0, Mov=1, Gif=2 }
    public enum PixelLayout { Rgb24=0, Rgba32=1 }
    /// <summary>
    /// The single lock for every mutable field, including diagnostics, which the stderr reader task
    /// appends to concurrently.
    /// </summary>
    private readonly object sync = new object();
    private Process process;
    private readonly StringBuilder diagnostics = new StringBuilder();
    /// <summary>
    /// The head frame stays in the queue while it is being written and is dequeued only after a
    /// successful pipe write.
    /// </summary>
    private readonly Queue<(byte[] Pixels, bool TopDown)> queued = new Queue<(byte[], bool)>();
    /// <summary>
    /// Buffers that have already been written, returned here for RentFrame to reuse and capped at
    /// QueueCapacity entries.
    /// </summary>
    private readonly Stack<byte[]> spare = new Stack<byte[]>();
    /// <summary>
    /// FFmpeg writes here; the file is moved to OutputPath only after a successful finish, and
    /// cleanup deletes it after any failure or abort.
    /// </summary>
    private readonly string temporaryPath;
    private readonly int frameBytes, maxFrames, rowBytes;
    /// <summary>
    /// Starts out completed, so CompleteAsync can await it even when nothing was ever queued.
    /// </summary>
    private Task writerTask = Task.CompletedTask;
    private Task cleanupTask = Task.CompletedTask;
    private bool writerRunning;
    private System.Threading.Tasks.Task stderrTask;
    /// <summary>
    /// busy marks an active WriteFrameAsync or CompleteAsync, completing is never cleared once
    /// finish begins, aborted makes every later write or finish fail, and cleanupStarted limits
    /// cleanup to one run.
    /// </summary>
    private bool busy, completing, aborted, completed, cleanupStarted;
    private long frameCount;
    private string error;
    public const int AudioRate=48000;
    public const long MaxQueuedBytes=132710400L;
    private static string x264Preset="veryfast";
    /// <summary>
    /// The preset is read when a constructor builds its command line, so a change affects only
    /// encoders created afterwards.
    /// </summary>
    public static string X264Preset { get { return x264Preset; } set { if (Array.IndexOf(new[] {"ultrafast","superfast","veryfast","faster","fast","medium","slow"},value)<0) throw new ArgumentException("Unsupported preset."); x264Preset=value; } }
    public string OutputPath{get;}
    public string EncoderPath{get;}
    /// <summary>
    /// Null until a failure is recorded, then the first failure message followed by the buffered
    /// FFmpeg stderr text.
    /// </summary>
    public string Error { get { lock (sync) return error == null ? null : error + (diagnostics.Length == 0 ? "" : "\n" + diagnostics); } }
    public long FrameCount { get { lock (sync) return frameCount; } }
    public int FrameBytes=>frameBytes;
    public int QueueCapacity{get;}
    public int Queued { get { lock (sync) return queued.Count; } }
    /// <summary>
    /// Mirrors the cases in which QueueFrame throws, except for the GIF frame limit.
    /// </summary>
    public bool CanQueue { get { lock (sync) return !aborted && !completing && !busy && queued.Count < QueueCapacity; } }
    public bool Failed { get { lock (sync) return aborted; } }
    public Task CleanupTask { get { lock (sync) return cleanupTask; } }
    /// <summary>
    /// Returns the first existing candidate in priority order: the TORRINEX_FFMPEG_PATH variable,
    /// the bundled StreamingAssets folders, rooted PATH entries, then fixed install locations.
    /// </summary>
    public static bool TryFindEncoder(out string encoderPath, out string reason)
    {
        encoderPath=null;
        if (!Supported()){reason="iOS captures video; encode on an editor/desktop machine.";return false;}
        bool windows=Application.platform==RuntimePlatform.WindowsPlayer||Application.platform==RuntimePlatform.WindowsEditor;
        string executable=windows?"ffmpeg-x264-gpl.exe":"ffmpeg-x264-gpl";
        string platformFolder=windows ? "x86-64"
            : Application.platform==RuntimePlatform.OSXPlayer||Application.platform==RuntimePlatform.OSXEditor ? "osx-arm64" : "linux-x64";
        // On macOS the first bundled path picks osx-arm64 or osx-x64 from the running process
        // architecture, and the next candidate falls back to the osx-arm64 folder.
        var candidates=new List<string>{Environment.GetEnvironmentVariable("TORRINEX_FFMPEG_PATH")??"",Path.Combine(Application.streamingAssetsPath,"MediaEncoders",platformFolder=="osx-arm64"?"osx-"+(RuntimeInformation.ProcessArchitecture==Architecture.Arm64?"arm64":"x64"):platformFolder,executable),Path.Combine(Application.streamingAssetsPath,"MediaEncoders",platformFolder,executable),Path.Combine(Application.streamingAssetsPath,"MediaEncoders",executable)};
        // Surrounding quotes are trimmed from each PATH entry, and relative entries are skipped.
        foreach(string candidateDirectory in(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator,StringSplitOptions.None)){string trimmed=candidateDirectory.Trim().Trim('"');if(Path.IsPathRooted(trimmed))candidates.Add(Path.Combine(trimmed,executable));}
        if(windows){candidates.Add(@"C:\Program Files\FFmpeg\bin\ffmpeg-x264-gpl.exe");candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ffmpeg-x264-gpl","bin",executable));}
        else candidates.AddRange(new[]{"/opt/homebrew/bin/ffmpeg-x264-gpl","/usr/local/bin/ffmpeg-x264-gpl","/usr/bin/ffmpeg-x264-gpl","/snap/bin/ffmpeg-x264-gpl"});
        foreach(string candidate in candidates) if(File.Exists(candidate)){encoderPath=Path.GetFullPath(candidate);reason=null;return true;}
        reason="FFmpeg was not found. Reinstall/update Trinkets so MediaEncoders is restored, or set TORRINEX_FFMPEG_PATH to an FFmpeg executable with libx264.";return false;
    }
    public ReplayVideoEncoder(string outputPath,int width,int height,int fps,VideoFormat format=VideoFormat.Mp4,string encoderPath=null,string audioPath=null,PixelLayout input=PixelLayout.Rgb24)
    {
        if(width<2||width>3840||width%2!=0)throw new ArgumentOutOfRangeException("width","Width must be even and 2-3840.");
        if(height<2||height>2160||height%2!=0)throw new ArgumentOutOfRangeException("height","Height must be even and 2-2160.");
        if(fps!=30&&fps!=60)throw new ArgumentOutOfRangeException("fps","FPS must be 30 or 60.");
        if(format!=VideoFormat.Mp4&&format!=VideoFormat.Mov&&format!=VideoFormat.Gif)throw new ArgumentOutOfRangeException("format");
        // maxFrames below also caps GIF output at 450 frames.
        if(format==VideoFormat.Gif&&(width>1280||height>720||fps!=30))throw new ArgumentException("GIF export is limited to the 720p/30 FPS diagnostic profile.");
        if(string.IsNullOrWhiteSpace(outputPath))throw new ArgumentException("Output path is empty.","outputPath");
        if(!Supported())throw new PlatformNotSupportedException("FFmpeg video export is not supported on iOS.");
        OutputPath=Path.GetFullPath(outputPath);
        string extension=format==VideoFormat.Mov?".mov":format==VideoFormat.Mp4?".mp4":".gif";
        // FFmpeg chooses the output container from the file extension, and the temporary file
        // reuses the same extension.
        if(!string.Equals(Path.GetExtension(OutputPath),extension,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Output path must use the selected format extension "+extension,"outputPath");
        if(File.Exists(OutputPath))throw new IOException("Refusing to overwrite existing file: "+OutputPath);
        // The -f s16le options below make FFmpeg read this file as raw 16-bit little-endian stereo
        // at AudioRate, not as a container.
        if(audioPath!=null&&(format==VideoFormat.Gif||!File.Exists(audioPath)))throw new ArgumentException("Audio must be an existing audio file and GIF output is video-only.","audioPath");
        string reason;
        if(encoderPath==null&&!TryFindEncoder(out encoderPath,out reason))throw new FileNotFoundException(reason);
        if(!Path.IsPathRooted(encoderPath)||!File.Exists(encoderPath))throw new FileNotFoundException("Encoder executable does not exist",encoderPath);
        EncoderPath=Path.GetFullPath(encoderPath);
        if(input!=PixelLayout.Rgb24&&input!=PixelLayout.Rgba32)throw new ArgumentOutOfRangeException("input");
        // checked makes an overflowing product throw OverflowException instead of wrapping around.
        int bytesPerPixel=input==PixelLayout.Rgba32?4:3;rowBytes=checked(width*bytesPerPixel);frameBytes=checked(width*height*bytesPerPixel);
        // Example: a 1920x1080 RGB24 frame is 6,220,800 bytes, MaxQueuedBytes divided by that is
        // 21, so the cap of 8 applies; the floor of 2 keeps room for two frames when frames are
        // very large.
        QueueCapacity=(int)Math.Max(2,Math.Min(8,MaxQueuedBytes/frameBytes));
        maxFrames=format==VideoFormat.Gif?450:int.MaxValue;
        string output=Path.GetDirectoryName(OutputPath);Directory.CreateDirectory(Path.GetDirectoryName(OutputPath));
        // The random dot-prefixed name keeps partial output apart from OutputPath, and staying in
        // the same directory lets File.Move stay on one volume.
        temporaryPath=Path.Combine(output,".torrinex-video-"+Guid.NewGuid().ToString("N")+extension);
        // vflip turns bottom-up input right side up. For GIF, RGBA input is first converted to
        // rgb24, then a palette of at most 128 colours is built and applied with Bayer dithering.
        // For MP4 and MOV, libx264 encodes yuv420p; when audio is given, it is resampled to fill
        // gaps and the output stops at the shorter stream.
        string media=format==VideoFormat.Gif
            ? "-filter_complex "+Quote("[0:v]vflip,"+(input==PixelLayout.Rgba32?"format=rgb24,":"")+"split[s][t];[s]palettegen=max_colors=128:reserve_transparent=0:stats_mode=diff[p];[t][p]paletteuse=dither=bayer:bayer_scale=3[v]")+" -map [v] "
            : (audioPath==null?"":"-filter_complex aresample=async=1:min_hard_comp=0.100:first_pts=0 -map 0:v:0 -map 1:a:0 -c:a aac -b:a 160k -shortest ")+"-vf vflip -c:v libx264 -preset "+X264Preset+" -pix_fmt yuv420p "+(format==VideoFormat.Mp4?"-movflags +faststart ":"-movflags +write_colr ");
        // stderr is redirected, and ReadDiagnostics starts draining it right after launch so
        // FFmpeg does not block on a full pipe.
        var startInfo=new ProcessStartInfo {FileName=EncoderPath,UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardError=true,
            Arguments="-hide_banner -nostats -y -f rawvideo -pix_fmt "+(input==PixelLayout.Rgba32?"rgba":"rgb24")+" -s "+width+"x"+height+" -r "+fps+" -colorspace bt709 -color_primaries bt709 -color_trc bt709 -i pipe:0"
                +(audioPath==null?" -an ":" -f s16le -ac 2 -ar "+AudioRate+" -i "+Quote(Path.GetFullPath(audioPath))+" ")+media+Quote(temporaryPath)};
        // If the launch fails, Finish records the message and schedules cleanup, and the
        // constructor rethrows with that message.
        try{process=new Process{StartInfo=startInfo};if(!process.Start())throw new IOException("FFmpeg process did not start.");stderrTask=Task.Run(()=>ReadDiagnostics(process.StandardError));}
        catch(Exception exception){Finish("Could not start FFmpeg: "+EncoderPath+" — "+exception.Message);throw new IOException(Error,exception);}
    }
    /// <summary>
    /// Writes one frame on a pool thread without using the queue. Begin refuses the call while the
    /// writer loop or another write is active, and the finally clause clears the busy flag that
    /// Begin set.
    /// </summary>
    public Task WriteFrameAsync(byte[] rgb24BottomUp,CancellationToken cancellationToken=default(CancellationToken))
    {
        if(rgb24BottomUp==null)throw new ArgumentNullException("rgb24BottomUp");
        if(rgb24BottomUp.Length!=frameBytes)throw new ArgumentException("Expected "+frameBytes+" bytes","rgb24BottomUp");
        Begin(false);
        return Task.Run(()=>{
            // Cancelling aborts the whole encoder through Finish, whose Kill makes a write blocked
            // on the pipe fail.
            var registration=cancellationToken.Register(()=>Finish("Video export was cancelled."));
            try
            {
                // The second check catches cancellation that arrived during the write, so that
                // frame is not counted.
                cancellationToken.ThrowIfCancellationRequested();process.StandardInput.BaseStream.Write(rgb24BottomUp,0,rgb24BottomUp.Length);cancellationToken.ThrowIfCancellationRequested();
                // If Finish ran on another thread during the write, the frame counts as a failure
                // rather than a written frame.
                lock(sync){if(aborted)throw new IOException(error);frameCount++;}
            }
            catch(Exception exception){Finish("Video export write failed. "+exception.Message);cancellationToken.ThrowIfCancellationRequested();throw new IOException(Error,exception);}
            finally{lock(sync)busy=false;registration.Dispose();}
        });
    }
    /// <summary>Rents one exact frame for queueing, reusing an already written frame when one is available.</summary>
    public byte[] RentFrame()
    {
        // A reused buffer still holds older pixels, so the caller must overwrite the whole frame.
        lock(sync) return spare.Count>0?spare.Pop():new byte[frameBytes];
    }
    /// <summary>Queues one exact frame without blocking Unity's main thread. The encoder retains the buffer until written/returned.</summary>
    public void QueueFrame(byte[] frame,bool topDown=false)
    {
        if(frame==null)throw new ArgumentNullException("frame");
        if(frame.Length!=frameBytes)throw new ArgumentException("Expected "+frameBytes+" bytes","frame");
        lock(sync)
        {
            if(aborted||completed||completing)throw new InvalidOperationException(error??"Encoder is not open.");
            if(busy)throw new InvalidOperationException("A synchronous frame write or finish is active.");
            // Queued frames count toward the limit until they are written; for example, 440
            // written plus 10 queued rejects the next GIF frame.
            if(frameCount+queued.Count>=maxFrames)throw new InvalidOperationException("GIF frame limit reached.");
            if(queued.Count>=QueueCapacity)throw new InvalidOperationException("Video encoder frame queue is full.");
            queued.Enqueue((frame,topDown));
            // The writer is started under the same lock under which the loop clears writerRunning
            // on an empty queue, so a queued frame is never left without a running writer.
            if(!writerRunning){writerRunning=true;writerTask=Task.Run(WriterLoop);}
        }
    }
    private void WriterLoop()
    {
        byte[] flipped=null;
        for(;;)
        {
            (byte[] Pixels,bool TopDown) next;
            // Peek keeps the frame in the queue, so the limit and capacity checks still count it
            // while it is written outside the lock.
            lock(sync){if(aborted||queued.Count==0){queued.Clear();writerRunning=false;break;}next=queued.Peek();}
            try
            {
                byte[] pixels=next.Pixels;
                if(next.TopDown)
                {
                    if(flipped==null)flipped=new byte[frameBytes];
                    // Reverses the row order so that vflip restores the top-down image; with 4
                    // rows, row 0 lands in slot 3 and row 3 in slot 0.
                    int rows=frameBytes/rowBytes;for(int row=0;row<rows;row++)Buffer.BlockCopy(next.Pixels,row*rowBytes,flipped,(rows-1-row)*rowBytes,rowBytes);
                    pixels=flipped;
                }
                process.StandardInput.BaseStream.Write(pixels,0,frameBytes);
                // The caller's buffer returns to spare only after a successful write; the reversed
                // copy lives in flipped and is never pooled.
                lock(sync){if(aborted)throw new IOException(error);queued.Dequeue();frameCount++;if(spare.Count<QueueCapacity)spare.Push(next.Pixels);}
            }
            catch(Exception exception){Finish("Video export write failed. "+exception.Message);lock(sync){queued.Clear();writerRunning=false;}break;}
        }
    }
    /// <summary>Writes queued frames, rejects absent/empty output, and atomically publishes it.</summary>
    public Task CompleteAsync(CancellationToken cancellationToken=default(CancellationToken))
    {
        // Begin sets busy and completing, so no new frames are accepted while the final flush
        // runs.
        Begin(true);
        return Task.Run(async()=>{
            // The linked token fires on caller cancellation or after two minutes, and either way
            // Finish kills FFmpeg. The catch clause then rethrows OperationCanceledException for
            // caller cancellation, TimeoutException for the timeout, and IOException for any other
            // failure.
            using(var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2))) using(var source=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,timeout.Token)) using(source.Token.Register(()=>Finish("Video export finish was cancelled; partial output discarded."))) try
            {
                source.Token.ThrowIfCancellationRequested();
                Task writerCompletion;
                lock(sync) writerCompletion=writerTask;
                // Frames already queued are written before stdin closes, so the video is not cut
                // short.
                await writerCompletion.ConfigureAwait(false);
                lock(sync) if(aborted)throw new IOException(error);
                if(FrameCount==0)throw new IOException("No video frames were captured.");
                // Closing stdin tells FFmpeg the input has ended. Awaiting the stderr reader makes
                // diagnostics complete before it is quoted in an exit-code message.
                process.StandardInput.Close();process.WaitForExit();await stderrTask.ConfigureAwait(false);source.Token.ThrowIfCancellationRequested();
                lock(sync)
                {
                    if(aborted)throw new IOException(error);
                    if(process.ExitCode!=0)throw new IOException("FFmpeg exited with code "+process.ExitCode+".\n"+diagnostics);
                    // A zero exit code is not enough; the temporary file must also exist and be
                    // non-empty.
                    if(!File.Exists(temporaryPath)||new FileInfo(temporaryPath).Length==0)throw new IOException("FFmpeg did not produce a non-empty file.");
                    process.Dispose();
                    process=null;
                    // completed is set only after the move, so a failed move still goes through
                    // Finish and the temporary file is deleted.
                    File.Move(temporaryPath,OutputPath);
                    completed=true;
                }
            }
            catch(Exception exception){Finish("Video export failed. "+exception.Message);cancellationToken.ThrowIfCancellationRequested();if(timeout.IsCancellationRequested)throw new TimeoutException(Error,exception);throw new IOException(Error,exception);}
            finally{lock(sync)busy=false;}
        });
    }
    /// <summary>
    /// Does nothing after a successful CompleteAsync; repeat calls keep the first error message.
    /// </summary>
    public void Abort(){Finish("Video export was cancelled; partial output discarded.");}
    public void Dispose(){Abort();}
    /// <summary>
    /// A direct write is refused while the writer loop runs, but a finish may start then because it
    /// awaits that loop.
    /// </summary>
    private void Begin(bool finish){lock(sync){if(aborted||completed||completing)throw new InvalidOperationException(error??"Encoder is not open.");if(!finish&&frameCount>=maxFrames)throw new InvalidOperationException("GIF frame limit reached.");if(busy||(!finish&&writerRunning))throw new InvalidOperationException("A queued frame write or finish is already active.");busy=true;completing=finish;}}
    /// <summary>
    /// Waits until no write or finish is active, so the process and temporary file are not torn
    /// down under a pipe write or a move.
    /// </summary>
    private async Task CleanupAfterExitAsync()
    {
        for(;;)
        {
            object guard=sync;
            lock(guard)if(!busy&&!writerRunning)break;
            await Task.Delay(10).ConfigureAwait(false);
        }
        // An InvalidOperationException from WaitForExit is swallowed so that cleanup still reaches
        // the file deletion.
        try{if(process!=null)process.WaitForExit();}catch(InvalidOperationException){}
        if(stderrTask!=null)await stderrTask.ConfigureAwait(false);
        // A deletion failure is appended to error instead of escaping the cleanup task.
        lock(sync){process?.Dispose();process=null;try{if(temporaryPath!=null)File.Delete(temporaryPath);}catch(Exception exception){error=error+" Cleanup failed: "+exception.Message;}}
    }
    private void Finish(string message)
    {
        lock(sync)
        {
            // After a successful publish the output is final, so later Abort or Dispose calls
            // change nothing.
            if(completed) return;
            aborted=true;
            if(error==null)error=message+" Encoder: "+EncoderPath;
            // Kill runs on every call while FFmpeg is still alive; it makes blocked pipe writes
            // fail, which lets the writer loop and WriteFrameAsync exit.
            try{if(process!=null&&!process.HasExited)process.Kill();}catch(Exception exception){error=error+" Encoder cleanup also failed: "+exception.Message;}
            if(cleanupStarted)return;
            cleanupStarted=true;
            cleanupTask=Task.Run(async()=>await CleanupAfterExitAsync().ConfigureAwait(false));
        }
    }
    private void ReadDiagnostics(StreamReader stream)
    {
        char[] buffer=new char[2048];int count;
        // Keeps only the newest 16384 characters; for example, at 16000 characters, appending 2048
        // gives 18048, and the first 1664 are removed.
        try{while((count=stream.Read(buffer,0,buffer.Length))>0)lock(sync){diagnostics.Append(buffer,0,count);if(diagnostics.Length>16384)diagnostics.Remove(0,diagnostics.Length-16384);}}
        catch(Exception exception){lock(sync)diagnostics.Append("[FFmpeg diagnostics failed] "+exception.Message+"\n");}
    }
    /// <summary>
    /// Only Windows, macOS and Linux players and editors are accepted.
    /// </summary>
    private static bool Supported()
    {
        return Application.platform==RuntimePlatform.WindowsPlayer||Application.platform==RuntimePlatform.WindowsEditor
            || Application.platform==RuntimePlatform.OSXPlayer||Application.platform==RuntimePlatform.OSXEditor
            || Application.platform==RuntimePlatform.LinuxPlayer||Application.platform==RuntimePlatform.LinuxEditor;
    }
    /// <summary>
    /// Example: C:\a\ becomes "C:\a\\", because a trailing backslash run is doubled so the closing
    /// quote stays unescaped, and a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string path)
    {
        // Windows process arguments must preserve even/odd backslash runs before quotes.
        var quoted=new StringBuilder("\"");int slashes=0;
        foreach(char value in path)
        {
            if(value=='\\'){slashes++;continue;}
            // A backslash run before a quote is doubled, plus one more backslash to escape the
            // quote; elsewhere the run is copied unchanged.
            if(value=='"')quoted.Append('\\',slashes*2+1);else quoted.Append('\\',slashes);
            slashes=0;quoted.Append(value);
        }
        return quoted.Append('\\',slashes*2).Append('"').ToString();
    }
}
}
