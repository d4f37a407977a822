/*
 * Runs an external command-line program without blocking Unity's main thread, and offers a
 * download helper built on it. DoDownload builds a wget command line and yields on Execute.
 * Execute starts the process on a thread-pool thread and streams its output lines to callbacks,
 * while the calling coroutine polls a shared finished flag. Callers read the result from the
 * public isSuccess field once DoDownload's coroutine ends, and reach this component through the
 * static instance set in Awake.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Diagnostics;
using System.Threading;

public class ExecuteBatch : MonoBehaviour
{
    public bool isOpenDebug = true;
    /// <summary>
    /// Set in Awake; MediaManager reaches the downloader only through this, so the component must
    /// be awake before a download starts.
    /// </summary>
    public static ExecuteBatch instance;
    /// <summary>
    /// Reset to true at the start of each DoDownload and cleared by any error callback, so it is
    /// only meaningful after that coroutine has finished.
    /// </summary>
    public bool isSuccess = true;
    private bool isUploading = false;

    void Awake()
    {
        instance = this;
    }

    System.Diagnostics.Process process = null;

    void OnDisable()
    {
        if (this.process != null && !this.process.HasExited)
        {
            try
            {
                process.Kill();
            }
            catch ( System.Exception e ) {

            }
        }
    }

    public IEnumerator DoDownload(string temp, string path)
    {
        string exe = Application.streamingAssetsPath + "/wget.exe";

        // -q quiets wget and -O writes the body to temp. Double quotes in the URL become %22 so
        // they cannot end the quoted argument early, and a null path becomes an empty URL.
        string arguments = string.Format("-q -O \"{0}\" \"{1}\"", temp, (path ?? "").Replace("\"", "%22"));
        isSuccess = true;
        yield return StartCoroutine(Execute(exe, arguments, (s) => {
            if (isOpenDebug && s.Trim() != "")
            {
                UnityEngine.Debug.Log(s);
            }
        }, (e) => {
            isSuccess = false;
            UnityEngine.Debug.LogError(e);
        }));
        UnityEngine.Debug.Log("OnFinished");
    }

    /// <summary>
    /// The callbacks run on thread-pool threads, not on Unity's main thread. The coroutine returns
    /// only after the worker sets isFinished, and it checks the flag every 0.1 seconds.
    /// </summary>
    IEnumerator Execute(string exe, string argument, System.Action<string> OnStandardOutput = null, System.Action<string> OnErrorOutput = null)
    {
        bool isFinished = false;
        ThreadPool.QueueUserWorkItem((o) =>
        {
            UnityEngine.Debug.Log(string.Format("Start {0} with argument={1}.{2}", exe, argument, System.DateTime.Now.ToString()));
            this.process = new System.Diagnostics.Process();
            ProcessStartInfo start = new ProcessStartInfo(exe, argument);
            start.UseShellExecute = false;
            start.CreateNoWindow = true; // no open new windows
            start.RedirectStandardInput = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            try
            {
                process = Process.Start(start);
            }
            catch (System.Exception e)
            {
                process = null;
                if (OnErrorOutput != null) OnErrorOutput(e.Message);
            }
            if (process == null)
            {
                UnityEngine.Debug.LogError("Process null.");
                isFinished = true;
                return;
            }

            System.IO.StreamReader reader = process.StandardOutput;
            System.IO.StreamReader errorReader = process.StandardError; // error
            // Stderr is drained on its own pool thread while this thread reads stdout, so neither
            // redirected pipe fills up and stalls the process.
            ThreadPool.QueueUserWorkItem((p) =>
            {
                string readLine;
                while ((readLine = errorReader.ReadLine()) != null)
                {
                    if (OnErrorOutput != null) OnErrorOutput(readLine);
                }
            });

            string line;

            while ((line = reader.ReadLine()) != null)
            {
                if (OnStandardOutput != null) OnStandardOutput(line);
            }
            // Reaching the end of stdout does not mean the process has exited; WaitForExit is
            // needed before ExitCode can be read.
            process.WaitForExit();
            if (process.ExitCode != 0 && OnErrorOutput != null) OnErrorOutput("Exit code " + process.ExitCode);
            isFinished = true;
        });

        WaitForSeconds wait = new WaitForSeconds(0.1f);

        while(!isFinished)
        {
            yield return wait;
        }
    }
}
