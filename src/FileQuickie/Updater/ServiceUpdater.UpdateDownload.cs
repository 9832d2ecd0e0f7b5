/*
 * Checks for a newer service build, downloads it and launches an updater script, built as a chain
 * of F# async closures. BindLatestVersion runs an async that yields the latest version string and
 * hands it to CheckForUpdate. CheckForUpdate may first run a step for a leftover update folder,
 * then runs DownloadUpdate. DownloadUpdate records the attempt and streams the zip into a fresh
 * temp folder, ExtractUpdateZip unpacks it and stages the updater script, and StartUpdaterProcess
 * runs that script. The Bind* classes run one async and pass its result to the next closure, and
 * the Return* classes hand back an async built earlier. The steps share the StringStorage keys
 * LastUpdate, LastUpdateOn and LastUpdatePath, plus the temp folder, which is passed down through
 * constructor fields.
 */
namespace FileQuickie.Updater
{
  internal static partial class ServiceUpdater
  {
    internal sealed partial class ExitAfterScriptContinuation : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      /// <summary>
      /// Continuation that runs after the updater script's process has exited. It prints a line,
      /// asks the service's hostedLifetime to stop the application, and returns an empty async so
      /// the chain completes with unit.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(global::Microsoft.FSharp.Core.Unit _)
      {
        global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> message = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>("Script done, exiting app");

        global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.Unit>(global::System.Console.Out, message);
        // Stopping the host only requests shutdown and returns at once, so the empty async below
        // still completes normally.
        this.@this.hostedLifetime.StopApplication();
        return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }
    /// <summary>
    /// Binds an async of unit to a unit continuation. StartUpdaterProcess uses it to wait for the
    /// script's process to exit before ExitAfterScriptContinuation runs.
    /// </summary>
    [global::System.Serializable]
    internal sealed class BindActivation : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Control.AsyncReturn>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> binder;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal BindActivation(global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      /// <summary>
      /// AsyncPrimitives.Bind starts the computation under the caller's activation context, which
      /// carries cancellation and exception continuations. When the computation succeeds, Bind
      /// calls binder with its unit result and continues with the async that binder returns.
      /// </summary>
      public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit> ctxt)
      {
        return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>(ctxt, this.computation, this.binder);
      }
    }
    /// <summary>
    /// Delayed body that launches the staged updater script. It is built in ExtractUpdateZip with
    /// the temp folder and the script path that was copied there.
    /// </summary>
    [global::System.Serializable]
    internal sealed class StartUpdaterProcess : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Service.FileQuickieService @this;

      /// <summary>
      /// Root folder of the installed service. It is passed to the script as its single argument.
      /// </summary>
      public string servicePath;

      public global::System.IO.DirectoryInfo tmpDir;

      /// <summary>
      /// Full path of the script copy inside tmpDir. This copy is the file that gets executed, not
      /// the one inside servicePath.
      /// </summary>
      public string updaterScriptTmpPath;

      internal StartUpdaterProcess(global::Service.FileQuickieService @this, string servicePath, global::System.IO.DirectoryInfo tmpDir, string updaterScriptTmpPath)
      {
        this.@this = @this;
        this.servicePath = servicePath;
        this.tmpDir = tmpDir;
        this.updaterScriptTmpPath = updaterScriptTmpPath;
      }

      /// <summary>
      /// Because this closure is wrapped in Delay, the process is created and started only when the
      /// async chain reaches this step, never when the chain is built.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(global::Microsoft.FSharp.Core.Unit _)
      {
        global::System.Diagnostics.Process process = new global::System.Diagnostics.Process();
        // With UseShellExecute false, FileName must point straight at something the OS can
        // execute. That is why the .sh copy is passed to MakeExecutable beforehand on non-Windows
        // systems.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        // The script runs from the temp folder, so relative paths inside it resolve next to
        // latestService.zip and the latestService folder.
        process.StartInfo.WorkingDirectory = this.tmpDir.FullName;
        process.StartInfo.FileName = this.updaterScriptTmpPath;
        // ArgumentList quotes each entry for the platform, so a servicePath that contains spaces
        // still reaches the script as one argument.
        process.StartInfo.ArgumentList.Add(this.servicePath);
        global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> message = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>("Starting");

        global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.Unit>(global::System.Console.Out, message);
        // Start throws if the script is missing or cannot be executed. The exception then
        // propagates through the async chain, and "Started" is not printed.
        process.Start();
        message = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>("Started");
        global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.Unit>(global::System.Console.Out, message);
        // Only on Linux does the service wait for the script and then shut itself down. On Windows
        // and macOS the method returns right after Start, and the service keeps running alongside
        // the script.
        if (global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(global::System.Runtime.InteropServices.OSPlatform.Linux))
        {
          // Waits for the script's process to exit without blocking a thread.
          // ExitAfterScriptContinuation runs only after that, so the application is never stopped
          // while the script is still running.
          global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation = global::Microsoft.FSharp.Control.FSharpAsync.AwaitTask(process.WaitForExitAsync());
          global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> part2 = new global::FileQuickie.Updater.ServiceUpdater.ExitAfterScriptContinuation(this.@this);
          return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.BindActivation(computation, part2));
        }
        // Non-Linux path: the async finishes at once with unit, and the launched process is left
        // running on its own.
        return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }
    /// <summary>
    /// Ignores its unit argument and returns an async that already exists. ExtractUpdateZip uses it
    /// so the delayed StartUpdaterProcess runs after the empty first step.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ReturnComputation : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation2;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal ReturnComputation(global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation2)
      {
        this.computation2 = computation2;
      }

      /// <summary>
      /// The stored async is returned unchanged, so Invoke does no work of its own. The work inside
      /// computation2 runs only when the caller runs the returned async.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(global::Microsoft.FSharp.Core.Unit _)
      {
        return this.computation2;
      }
    }
    /// <summary>
    /// Binds computation1 to part2. In ExtractUpdateZip, computation1 is an empty async and part2
    /// yields the delayed process launch.
    /// </summary>
    [global::System.Serializable]
    internal sealed class BindThenPart : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Control.AsyncReturn>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> part2;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal BindThenPart(global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> part2)
      {
        this.computation1 = computation1;
        this.part2 = part2;
      }

      public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit> ctxt)
      {
        // Runs computation1 first and then part2 with its unit result. Exceptions from either half
        // go to the error continuation held in ctxt.
        return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>(ctxt, this.computation1, this.part2);
      }
    }
    /// <summary>
    /// Continuation that receives the downloaded zip as a stream. It writes the zip to disk,
    /// extracts it, stages the platform updater script in the temp folder and then chains the
    /// process launch.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ExtractUpdateZip : global::Microsoft.FSharp.Core.FSharpFunc<global::System.IO.Stream, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Service.FileQuickieService @this;

      public string servicePath;

      public global::System.IO.DirectoryInfo tmpDir;

      internal ExtractUpdateZip(global::Service.FileQuickieService @this, string servicePath, global::System.IO.DirectoryInfo tmpDir)
      {
        this.@this = @this;
        this.servicePath = servicePath;
        this.tmpDir = tmpDir;
      }

      /// <summary>
      /// Everything up to the return runs synchronously when this continuation is invoked. Only the
      /// returned async, which starts the script, runs later as part of the chain.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(global::System.IO.Stream zipUrlStream)
      {
        // tmpDir is a new GUID-named folder created by DownloadUpdate, so this fixed file name
        // cannot clash with an earlier download.
        string zipPath = global::System.IO.Path.Combine(this.tmpDir.FullName, "latestService.zip");
        // CreateDirectory returns the existing folder if it is already there, so this call does
        // not fail on a second run in the same tmpDir.
        global::System.IO.DirectoryInfo extractDir = global::System.IO.Directory.CreateDirectory(global::System.IO.Path.Combine(this.tmpDir.FullName, "latestService"));
        // File.Create truncates any existing file. The whole HTTP response is then copied into it,
        // so the zip must be fully on disk before extraction.
        global::System.IO.FileStream fs = global::System.IO.File.Create(zipPath);
        try
        {
          zipUrlStream.CopyTo(fs);
          fs.Flush();
        }
        finally
        {
          fs.Dispose();
          // The finally block disposes both the file and the HTTP response stream even when CopyTo
          // throws. The file must be closed before ZipFile reopens it.
          zipUrlStream.Dispose();
        }
        // The third argument is overwriteFiles = true, so entries that already exist in
        // latestService are replaced rather than causing an IOException.
        global::System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir.FullName, true);
        global::Microsoft.FSharp.Core.FSharpFunc<string, string> scriptNameFormat = global::Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<global::Microsoft.FSharp.Core.FSharpFunc<string, string>>(new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<string, string>, global::Microsoft.FSharp.Core.Unit, string, string, string>("updater.%s"));
        // Windows gets updater.bat and every other platform gets updater.sh. For example, on Linux
        // scriptNameFormat turns "sh" into "updater.sh".
        string extension = global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(global::System.Runtime.InteropServices.OSPlatform.Windows)
          ? "bat"
          : "sh";
        string scriptName = scriptNameFormat.Invoke(extension);
        // On macOS the script is read from servicePath/Contents/Resources, which is where
        // resources sit inside an app bundle. Elsewhere it sits directly in servicePath.
        string scriptSourcePath = global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(global::System.Runtime.InteropServices.OSPlatform.OSX)
          ? global::System.IO.Path.Combine(this.servicePath, "Contents/Resources", scriptName)
          : global::System.IO.Path.Combine(this.servicePath, scriptName);
        string destFileName = global::System.IO.Path.Combine(this.tmpDir.FullName, scriptName);
        // The script comes from the installed service, not from the downloaded zip. It is copied
        // into tmpDir and runs from there. File.Copy does not overwrite, but tmpDir is freshly
        // created, so the destination does not exist yet.
        global::System.IO.File.Copy(scriptSourcePath, destFileName);
        global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, string> tempLocationFormat = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, string>("Temp Location: %s");
        global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>>(global::System.Console.Out, tempLocationFormat).Invoke(destFileName);
        // On Linux and macOS the copied script is passed to MakeExecutable before it can be
        // started directly. Windows runs .bat files without this step.
        if (!global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(global::System.Runtime.InteropServices.OSPlatform.Windows))
          global::FileQuickie.Updater.ServiceUpdater.MakeExecutable(destFileName);
        // An empty first step. Binding it to ReturnComputation puts the launch after it, inside
        // the same async chain.
        global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1 = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        // Delay defers StartUpdaterProcess.Invoke until the chain runs, so the process starts only
        // after everything above has completed without throwing.
        global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> startUpdater = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.StartUpdaterProcess(this.@this, this.servicePath, this.tmpDir, destFileName));
        global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> part2 = new global::FileQuickie.Updater.ServiceUpdater.ReturnComputation(startUpdater);
        return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.BindThenPart(computation1, part2));
      }
    }
    /// <summary>
    /// Binds the async that yields the HTTP response stream to ExtractUpdateZip, which receives
    /// that stream as its argument.
    /// </summary>
    [global::System.Serializable]
    internal sealed class BindZipStream : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Control.AsyncReturn>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Control.FSharpAsync<global::System.IO.Stream> computation;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<global::System.IO.Stream, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> binder;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal BindZipStream(global::Microsoft.FSharp.Control.FSharpAsync<global::System.IO.Stream> computation, global::Microsoft.FSharp.Core.FSharpFunc<global::System.IO.Stream, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit> ctxt)
      {
        // The type arguments are the overall result (unit) and the intermediate result (Stream).
        // The stream produced by computation is handed to binder.
        return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<global::Microsoft.FSharp.Core.Unit, global::System.IO.Stream>(ctxt, this.computation, this.binder);
      }
    }
    /// <summary>
    /// Delayed body that decides whether to download, records the attempt in storage and starts the
    /// download. Its fields are copied from CheckForUpdate, together with the two version strings
    /// already filtered there.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DownloadUpdate : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Service.FileQuickieService @this;

      public global::FileQuickie.CoreTypes.StringStorage storage;

      public string servicePath;

      public string zipUrl;

      public global::System.Net.Http.HttpClient client;

      public string latestVersion;

      public string currentVersion;

      internal DownloadUpdate(global::Service.FileQuickieService @this, global::FileQuickie.CoreTypes.StringStorage storage, string servicePath, string zipUrl, global::System.Net.Http.HttpClient client, string latestVersion, string currentVersion)
      {
        this.@this = @this;
        this.storage = storage;
        this.servicePath = servicePath;
        this.zipUrl = zipUrl;
        this.client = client;
        this.latestVersion = latestVersion;
        this.currentVersion = currentVersion;
      }

      /// <summary>
      /// Runs only when the chain reaches it, that is, after the leftover-folder step built in
      /// CheckForUpdate has finished. The storage reads below therefore see any changes that step
      /// made.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(global::Microsoft.FSharp.Core.Unit _)
      {
        // An ordinal string comparison. Identical filtered strings mean the service is up to date
        // and nothing is done, and two null strings also count as equal.
        if (!string.Equals(this.latestVersion, this.currentVersion))
        {
          // LastUpdate holds the latest version that was last attempted, and LastUpdateOn holds
          // that attempt's time in DateTime ticks.
          string version = this.storage.Get.Invoke("LastUpdate");
          // A missing or non-numeric LastUpdateOn becomes DateTime.MinValue. One day after
          // MinValue is still long past, so the check below never skips in that case.
          global::System.DateTime lastUpdateDate = long.TryParse(this.storage.Get.Invoke("LastUpdateOn"), out long ticks)
            ? new global::System.DateTime(ticks)
            : global::System.DateTime.MinValue;
          // Skips when this same version was attempted less than one day ago. For example, with an
          // attempt 23 hours ago, lastUpdateDate + 1 day is 1 hour from now, Compare returns 1,
          // and the method exits. At 25 hours it returns -1, and the download goes ahead.
          if (string.Equals(version, this.latestVersion) && global::System.DateTime.Compare(lastUpdateDate.AddDays(1.0), global::System.DateTime.Now) >= 0)
            return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
          // The attempt is recorded before the download starts. If the download or the extraction
          // then fails, the same version is still held back for one day.
          global::Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<global::Microsoft.FSharp.Core.Unit>(this.storage.Set, "LastUpdate", this.latestVersion);
          global::Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<global::Microsoft.FSharp.Core.Unit>(this.storage.Set, "LastUpdateOn", global::System.DateTime.Now.Ticks.ToString());
          // Each attempt gets its own folder, named by a new GUID under the system temp path, so
          // files from different runs never mix.
          string tempPath = global::System.IO.Path.GetTempPath();
          string dirName = global::System.Guid.NewGuid().ToString();
          global::System.IO.DirectoryInfo tmpDir = global::System.IO.Directory.CreateDirectory(global::System.IO.Path.Combine(tempPath, dirName));
          // The folder is stored under LastUpdatePath. On a later run CheckForUpdate only acts on
          // it if it still lies under the temp path and still exists.
          global::Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<global::Microsoft.FSharp.Core.Unit>(this.storage.Set, "LastUpdatePath", tmpDir.FullName);
          // GetStreamAsync fails on a non-success HTTP status. The resulting exception travels
          // through the async chain, and ExtractUpdateZip does not run.
          global::Microsoft.FSharp.Control.FSharpAsync<global::System.IO.Stream> computation = global::Microsoft.FSharp.Control.FSharpAsync.AwaitTask<global::System.IO.Stream>(this.client.GetStreamAsync(this.zipUrl));
          global::Microsoft.FSharp.Core.FSharpFunc<global::System.IO.Stream, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> binder = new global::FileQuickie.Updater.ServiceUpdater.ExtractUpdateZip(this.@this, this.servicePath, tmpDir);
          // The async returned here completes only after the zip has been extracted and the script
          // has been started (on Linux, after the script has exited).
          return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.BindZipStream(computation, binder));
        }
        else
          return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }
    /// <summary>
    /// Ignores its unit argument and returns the delayed DownloadUpdate async, so the download step
    /// is bound after the leftover-folder step in CheckForUpdate.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ReturnDownloadStep : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation2;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal ReturnDownloadStep(global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation2)
      {
        this.computation2 = computation2;
      }

      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(global::Microsoft.FSharp.Core.Unit _)
      {
        return this.computation2;
      }
    }
    /// <summary>
    /// Binds the leftover-folder step (or an empty step) to ReturnDownloadStep, so the version
    /// check and the download always come second.
    /// </summary>
    [global::System.Serializable]
    internal sealed class BindDownloadStep : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Control.AsyncReturn>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> part2;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal BindDownloadStep(global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> part2)
      {
        this.computation1 = computation1;
        this.part2 = part2;
      }

      public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit> ctxt)
      {
        return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>(ctxt, this.computation1, this.part2);
      }
    }

    /// <summary>
    /// Entry continuation that receives the latest version string. It normalises both version
    /// strings, logs them and builds the two-step chain of leftover-folder handling followed by
    /// DownloadUpdate.
    /// </summary>
    [global::System.Serializable]
    internal sealed class CheckForUpdate : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Service.FileQuickieService @this;

      public global::FileQuickie.CoreTypes.StringStorage storage;

      public string servicePath;

      public string zipUrl;

      public global::System.Net.Http.HttpClient client;

      internal CheckForUpdate(global::Service.FileQuickieService @this, global::FileQuickie.CoreTypes.StringStorage storage, string servicePath, string zipUrl, global::System.Net.Http.HttpClient client)
      {
        this.@this = @this;
        this.storage = storage;
        this.servicePath = servicePath;
        this.zipUrl = zipUrl;
        this.client = client;
      }

      /// <summary>
      /// latestVersion must not be null, because ToCharArray is called on it directly.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(string latestVersion)
      {
        // Only characters that IdentifierCharPredicate accepts are kept. The result is what gets
        // compared, logged and stored as LastUpdate.
        string filteredLatestVersion = global::System.String.Join<char>("", global::Microsoft.FSharp.Collections.ArrayModule.Filter<char>(global::FileQuickie.Updater.ServiceUpdater.IdentifierCharPredicate.Instance, latestVersion.ToCharArray()));
        // The current version comes from a string literal filtered with DottedNameCharPredicate,
        // so the two sides are filtered by different predicates before the ordinal comparison in
        // DownloadUpdate.
        string currentVersion = global::System.String.Join<char>("", global::Microsoft.FSharp.Collections.ArrayModule.Filter<char>(global::FileQuickie.Updater.ServiceUpdater.DottedNameCharPredicate.Instance, "1.1.20231010".ToCharArray()));
        global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> versionFormat = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, string>("Current Version: %s");

        global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>>(global::System.Console.Out, versionFormat).Invoke(currentVersion);
        versionFormat = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, string>("Latest Version: %s");
        global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>>(global::System.Console.Out, versionFormat).Invoke(filteredLatestVersion);
        // Reads the temp folder recorded by an earlier download, if there is one.
        string lastUpdatePath = this.storage.Get.Invoke("LastUpdatePath");
        global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1;
        // The recorded path is acted on only if it is non-empty, starts with the current temp path
        // and still exists. A value that is stale or points outside the temp path leads to the "No
        // previous update" branch.
        if (!string.IsNullOrEmpty(lastUpdatePath) && lastUpdatePath.StartsWith(global::System.IO.Path.GetTempPath()) && global::System.IO.Directory.Exists(lastUpdatePath))
        {
          // Delay defers ClearLastUpdateClosure until the chain runs. TryWithDefaultClosure wraps
          // it, and the result becomes the first half of the chain.
          global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> previousUpdateStep = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.ClearLastUpdateClosure(this.storage, lastUpdatePath));
          computation1 = global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.TryWithDefaultClosure(previousUpdateStep));
        }
        else
        {
          // When there is nothing to act on, the first half is an empty async, and the flow
          // continues straight to the download step.
          global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> noUpdateMessage = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>("No previous update");
          global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.Unit>(global::System.Console.Out, noUpdateMessage);
          computation1 = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
        // Built with Delay, so DownloadUpdate's storage reads and writes happen only after
        // computation1 has completed.
        global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> downloadStep = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.DownloadUpdate(this.@this, this.storage, this.servicePath, this.zipUrl, this.client, filteredLatestVersion, currentVersion));
        global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> part2 = new global::FileQuickie.Updater.ServiceUpdater.ReturnDownloadStep(downloadStep);
        // The returned async runs computation1, then the download step. Its result is unit,
        // whatever path is taken.
        return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<global::Microsoft.FSharp.Core.Unit>(new global::FileQuickie.Updater.ServiceUpdater.BindDownloadStep(computation1, part2));
      }
    }
    /// <summary>
    /// The outermost binding: it runs an async that yields the latest version string, then passes
    /// that string to CheckForUpdate.
    /// </summary>
    [global::System.Serializable]
    internal sealed class BindLatestVersion : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Control.AsyncReturn>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Control.FSharpAsync<string> computation;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> binder;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal BindLatestVersion(global::Microsoft.FSharp.Control.FSharpAsync<string> computation, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<global::Microsoft.FSharp.Core.Unit> ctxt)
      {
        // The type arguments are the overall result (unit) and the intermediate result (the
        // version string). A failure in computation skips binder and goes to ctxt's error
        // continuation.
        return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<global::Microsoft.FSharp.Core.Unit, string>(ctxt, this.computation, this.binder);
      }
    }
  }
}
