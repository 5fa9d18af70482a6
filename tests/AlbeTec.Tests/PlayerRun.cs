// Runs the start (player/) as its own process, the way a user starts the game, on a fresh folder: the stand-in's
// data paths point into it, and the QA modes' output goes to <root>/Logs/<name>, where their isolation checks want
// it. The game keeps running after a QA mode has logged its result, so, like a QA script, the run ends the process
// once a line of the log matches `done` (or after the time limit, with exit code -1).
using System.Diagnostics;
using System.Text;

namespace AlbeTec.Tests
{
    sealed class PlayerRun
    {
        public string Root, Output, Log;
        public int ExitCode;
        public bool Done;

        public static PlayerRun Start(string outputName, string company, Func<string, bool> done, int seconds, params string[] args)
            => Start(outputName, company, null, done, seconds, args);

        public static PlayerRun Start(string outputName, string company, string product, Func<string, bool> done, int seconds, params string[] args)
            => Start(outputName, company, product, null, done, seconds, args);

        // `opening` sets BRISATO_OPENING_PROOF, which the game reads once per process.
        public static PlayerRun Start(string outputName, string company, string product, string opening, Func<string, bool> done, int seconds, params string[] args)
        {
            var run = new PlayerRun { Root = Path.Combine(TestFolders.Root, "run-" + Guid.NewGuid().ToString("N")) };
            run.Output = Path.Combine(run.Root, "Logs", outputName);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AlbeTec.Player.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg == "{out}" ? run.Output : arg);
            start.Environment["ALBETEC_PERSISTENT_DATA_PATH"] = Path.Combine(run.Root, "persistent");
            start.Environment["ALBETEC_DATA_PATH"] = Path.Combine(run.Root, "Build", "Player", "AlbeTec", "AlbeTec_Data");
            if (company != null) start.Environment["ALBETEC_COMPANY_NAME"] = company;
            if (product != null) start.Environment["ALBETEC_PRODUCT_NAME"] = product;
            if (opening != null) start.Environment["BRISATO_OPENING_PROOF"] = opening;
            var log = new StringBuilder();
            var finished = new ManualResetEventSlim();
            using (var process = new Process { StartInfo = start })
            {
                DataReceivedEventHandler read = (sender, e) =>
                {
                    if (e.Data == null) return;
                    lock (log) log.AppendLine(e.Data);
                    if (done != null && done(e.Data)) { run.Done = true; finished.Set(); }
                };
                process.OutputDataReceived += read;
                process.ErrorDataReceived += read;
                process.Exited += (sender, e) => finished.Set();
                process.EnableRaisingEvents = true;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                finished.Wait(TimeSpan.FromSeconds(seconds));
                bool exited = process.HasExited;
                if (!exited) process.Kill(true);
                process.WaitForExit();
                run.ExitCode = exited ? process.ExitCode : -1;
            }
            lock (log) run.Log = log.ToString();
            return run;
        }
    }
}
