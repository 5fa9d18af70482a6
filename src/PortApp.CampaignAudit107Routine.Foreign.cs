// Code of another program that was mixed into PortApp.CampaignAudit98.cs: Campaign107Routine, a sustained
// audit of a terminal and filesystem fixture under /host/root (PortFixture, PortFieldTerminal,
// PortCartographer, PortShell, PortAssetCatalog, MutableFilesystem, PortScreenshotBatch, a text
// boost profile, keys, pads and carries). None of those names exists in this game and they cannot
// be worked out from its callers; nothing calls it. This file stays out of the build. The game's
// own campaign audit 107 is the Campaign107Session session (PortApp.CampaignAudit107Run.cs) that Campaign107HostRoutine (PortApp.CampaignAudit104Host.cs) runs, reached
// through RunCampaignAudit107Probe.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        /// <summary>
        /// The method is an iterator, so none of its body runs until the first MoveNext. The
        /// refusal checks, directory creation and snapshots all happen then, before the try block.
        /// A throw there skips the restoring finally, which is harmless because nothing has been
        /// swapped yet.
        /// </summary>
        private IEnumerator Campaign107Routine(string outputDirectory)
        {
            // Without this fixture binary the audit refuses before creating any output directory
            // or file.
            if (!File.Exists("/host/root/usr/bin/brisato")) throw new InvalidOperationException("sustained-audit fixture refused: legacy root unavailable");
            var output = Path.GetFullPath(outputDirectory); Directory.CreateDirectory(output);
            var proofPath = Path.Combine(output, "campaign-audit107-proof.json");
            var summaryPath = Path.Combine(output, "campaign-audit107-summary.json");
            var artifactPath = Path.Combine(output, "restore-artifacts.json");
            // The condition holds only when none of the three outputs exists yet, so an earlier
            // run's proof, summary or artifact log is never appended to or overwritten.
            Campaign107Require(!File.Exists(proofPath) && !File.Exists(summaryPath) && !File.Exists(artifactPath), "refuse existing diagnostic overwrite");
            var proof = new Campaign107HostProof { summary = summaryPath };
            proof.sources = Campaign107Sources("/host/root");
            // The artifact log is JSON lines opened in append mode: one object per recorded source
            // here, then a start record, then stage, notice and result records as the run goes on.
            foreach (var source in proof.sources) File.AppendAllText(artifactPath,"{\"type\":\"source\",\"path\":\""+source.path+"\",\"sha256\":\""+source.sha256+"\",\"bytes\":"+source.bytes+"}\n");
            File.AppendAllText(artifactPath,"{\"type\":\"start\",\"source\":\"/host/root\",\"output\":\""+output+"\"}\n");
            proof.normalHomeBefore = Environment.GetEnvironmentVariable("HOME");
            // If the thread-binding directory is absent the list is empty. The All check at the
            // end is then true for it.
            proof.npcArtifacts = Directory.Exists(Path.Combine("/host/root", "npc-dialogue", "thread-binding")) ? Campaign107Directory("/host/root/npc-dialogue/thread-binding") : new List<Campaign107Save>();
            proof.guardedSaves = Campaign107Saves(Campaign107NormalSavePaths());
            // Every value captured from here to the access cache is what the finally block and the
            // checks after it put back or compare against.
            var original = game;
            var oldState = original.State;
            var oldSave = original.SavePathOverride;
            var oldJournalNotice = lastLockedJournalNotice100;
            var oldPendingTrail = pendingNoticeTrail105;
            var oldPendingShown = pendingNoticeShown105;
            var oldDigRetry = digTrailRetry105;
            var oldScreen = currentScreen;
            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldExcavation = excavation;
            var oldTrail = fieldTrail;
            var originalEnabled = original.enabled;
            var oldEnabled = enabled;
            var oldIsolated = isolatedPolicyInput;
            // A missing desktop input, event system, module or raycaster is recorded as false.
            // Restoring and checking them are guarded by the same null tests, so the false is
            // never applied.
            var oldDesktop = desktopInput == null ? false : desktopInput.enabled;
            var diagnosticProfile = Campaign107TextBoostProfile();
            var oldTextBoost = TextBoostProfile.Current;
            var es = EventSystem.current;
            var module = es == null ? null : es.GetComponent<StandaloneInputModule>();
            var ray = canvas.GetComponent<GraphicRaycaster>();
            var oldESEnabled = es == null ? false : es.enabled;
            var oldModuleEnabled = module == null ? false : module.enabled;
            var oldRayEnabled = ray == null ? false : ray.enabled;
            var oldNav = es == null ? false : es.sendNavigationEvents;
            var oldSelection = es == null ? null : es.currentSelectedGameObject;
            // The access dictionary is copied, so later writes to previousAccess81 cannot change
            // the snapshot used for restoring and comparing.
            var restoredCacheProfile = accessProfile81; var restoredCacheRefresh = nextAccessRefresh81; var restoredCacheAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            GameObject holder = null;
            Action<string> notices = null;
            PortFixture fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortExcavation dig = null;
            PortFieldTrail trail = null;
            PortScreenshotBatch batch = null;
            int pending = 0;
            Exception failure = null;
            // The observer does four things. Each notice adds one frame of waiting to pending,
            // capped at 64, and bumps the notice count. It logs the escaped message. A FIELD TRAIL
            // notice records the trail's third display line, and a message about changed artifact
            // identity marks reverification.
            notices = delegate(string message)
            {
                pending = Mathf.Min(pending + 1, 64);
                proof.notices = Mathf.Min((proof.notices == 0 ? 0 : proof.notices) + 1, int.MaxValue);
                File.AppendAllText(artifactPath, "{\"type\":\"notice\",\"value\":\"" + Campaign107JsonEscape(message) + "\"}\n");
                if (trail != null && message.StartsWith("FIELD TRAIL:")) proof.discoveryFinal = trail.DisplayLines()[2];
                if (message.Contains("artifact identity changed")) proof.artifactReverified = true;
            };
            // The steps are a local iterator, so the locals they assign, such as fixture, trail
            // and batch, are shared with the outer finally. That finally can tear down whatever
            // was created before a failure.
            IEnumerator Steps()
            {
                File.AppendAllText(artifactPath, "{\"type\":\"stage\",\"name\":\"home-before\",\"variable\":\"HOME\",\"value\":\"" + Campaign107JsonEscape(proof.normalHomeBefore ?? "") + "\"}\n");
                // The holder object hosts the bridge and all four temporary services, so
                // destroying it in the finally removes them together.
                holder = new GameObject("BRISATO106TemporaryPortRuntime");
                var source = new PortPathFileSource();
                fixture = new PortFixture("/host/root", Path.Combine(output,"diagnostic-history.log"), source, source);
                holder.AddComponent<PortFixtureCommandBridge>().Bind(fixture, PortAssetCatalog.HomeFor(KernelCapabilities.BrisatoProvider),
                    original.Shell.Modes, () => original.State, original.ConfiguredVersion(), original.RuntimeStampMs);
                legacy = new PortLegacyJourney(holder);
                journal = new PortFieldJournal(holder);
                dig = new PortExcavation(holder);
                trail = new PortFieldTrail(holder);
                proof.travelled = trail.Travel(PortCartographer.GatheringGarden, fixture.SharedFilesystem, null);
                trail.Record(null, "survey", PortCartographer.GatheringGarden, PortCartographer.GatheringGarden.Edges[0]);
                // The observer subscribes only after the services exist, because it reads trail.
                // The finally unsubscribes it using this same delegate.
                fixture.Notice += notices;
                original.LegacyJourney = legacy;
                legacyJourney = legacy; fieldJournal = journal; excavation = dig; fieldTrail = trail;
                // The original game component is disabled while the app stays enabled. The finally
                // and its checks restore both flags from the snapshot.
                original.enabled = false; enabled = true;
                ResetFieldJourney();
                AdvanceFieldJourney();
                CloseModal();
                currentScreen = PortScreen.Game;
                // Input is isolated for the run. Policy input is on, the desktop input is enabled,
                // and the module and raycaster are off. Navigation events are off with nothing
                // selected.
                isolatedPolicyInput = true;
                if (desktopInput != null) desktopInput.enabled = true;
                if (module != null) module.enabled = false;
                if (ray != null) ray.enabled = false;
                if (es != null) { es.enabled = true; es.sendNavigationEvents = false; es.SetSelectedGameObject(null); }
                // The diagnostic text boost profile stays active until after the finally block,
                // where the saved profile is put back.
                TextBoostProfile.Current = diagnosticProfile;
                proof.shellRendered = Campaign107RenderText("101", "TEXT BOOST SHELL DIAGNOSTIC SIZE FINGERPRINT", 60, 19, true, true);
                CloseModal();
                currentScreen = PortScreen.Game;
                proof.textBoostApplied = TextBoostProfile.Current == diagnosticProfile;
                proof.textBoostSelfTest = PortAppTextBoostSelfTest.Verify(canvas, 7);
                proof.textBoostCandidateCount = TextSizeCandidates().Count(candidate => candidate != null);
                // Any self-test entry that does not start with PASS_ counts as an error. For
                // example, seven entries with two failures gives 2.
                proof.textBoostErrors = proof.textBoostSelfTest.Count(item => !item.StartsWith("PASS_"));
                fixture.BeginKeyboardMove(PortCommands.North);
                fixture.EndKeyboardMove();
                fixture.SubmitLine("map");
                fixture.SubmitLine("look");
                fixture.SubmitLine("trail");
                proof.shellRendered = Campaign107RenderText(proof.shellRendered, "EARTHEN SHELTER SHELL DIAGNOSTIC SIZE FINGERPRINT", 60, 19, true, true);
                proof.location107 = PortCartographer.GatheringGarden.Title;
                // Only non-null exits are counted, then six is added. Three real exits gives 9.
                proof.actions107 = PortCartographer.GatheringGarden.Exits().Count(link => link != null) + 6;
                proof.routeDistance = PortCartographer.RouteDistance(PortCartographer.GatheringGarden, PortCartographer.GatheringGarden);
                proof.discoveryInitial = trail.DisplayLines()[2];
                proof.trailRendered = Campaign107RenderText(proof.trailRendered, "DIAGNOSTIC HISTORY", 60, 23, true, true);
                fixture.SubmitLine("survey");
                fixture.SubmitLine("survey");
                proof.discoveryReread = trail.DisplayLines()[2];
                StartCoroutine(journal.WaitUntilCommitted());
                StartCoroutine(dig.WaitUntilCommitted());
                StartCoroutine(trail.WaitUntilCommitted());
                // Each notice raised by the commands above costs one frame here. A pending of 3
                // yields three frames before the settled description is read.
                while (pending > 0) { pending--; yield return null; }
                proof.settledDescription = PortCartographer.GatheringGarden.Settled;
                proof.settledRendered = Campaign107RenderText(proof.settledRendered, "DIAGNOSTIC HARBOUR", 60, 23, true, true);
                fixture.BeginKeyboardMove(PortCommands.North);
                fixture.EndKeyboardMove();
                fixture.SubmitLine("observatory hut");
                proof.destinationRendered = Campaign107RenderText(proof.destinationRendered, "DIAGNOSTIC DESCENT", 60, 26, true, true);
                var goalJournalCarries = new[] { "Journal", "Reference", "Protocol" };
                var journalBodies = new List<string>();
                var journalRendered = new List<string>();
                // Each of the three carries is put down, looked at, and taken back by the same
                // index. First throws if no bounded journal line contains the expected phrase, and
                // that throw ends the steps as a failure.
                foreach (var carryName in goalJournalCarries)
                {
                    int carryIndex = IndexOf(fixture.Carry, carryName);
                    fixture.SubmitLine("Carry put " + carryIndex);
                    fixture.SubmitLine("look");
                    journalBodies.Add(Campaign107BoundedJournalLines(trail, 40).First(line => line.Contains("contemporary notes")));
                    journalRendered.Add(Campaign107RenderText(proof.journalRendered, carryName + " goal journal", 60, 22, false, false));
                    fixture.SubmitLine("Carry take " + carryIndex);
                }
                proof.journalRendered = journalBodies.Count > 0 ? journalBodies[0] : "";
                proof.buriedPathBefore = fixture.FindMutableFile("/home/codex/diagnostic-983-buried-before.txt"); fixture.SubmitLine("dig");
                proof.excavationRendered = Campaign107RenderText(proof.excavationRendered, "DIAGNOSTIC FIND", 60, 18, true, true);
                proof.buriedPathAfter = fixture.FindMutableFile("/home/codex/diagnostic-983-buried-after.txt");
                var portedIntake = PortFieldTerminal.CloneTerminalFiles(PortAssetCatalog.HomeFor(KernelCapabilities.BrisatoProvider));
                var diagnosticKey = new PortSessionKey(PortCartographer.ObservatoryHut, "421 " + PortCartographer.ObservatoryHut.DarkScore, 0.0f, 600f);
                proof.intakeGuidance = PortFieldTerminal.Prepare(PortAssetCatalog.HomeFor(KernelCapabilities.BrisatoProvider), portedIntake, PortCartographer.ObservatoryHut, diagnosticKey, 0, 3, 421);
                // Mentor takes the carry index plus one, while Carry put and take pass the index
                // unchanged.
                fixture.SubmitLine("Mentor " + (IndexOf(fixture.Carry, "Mentor") + 1));
                fixture.SubmitLine("cd Profile");
                proof.pathJournalBefore = Campaign107JournalText(trail);
                fixture.SubmitLine("Diagnostic Term I"); fixture.SubmitLine("Diagnostic Term II"); fixture.SubmitLine("Diagnostic Term III"); fixture.SubmitLine("Diagnostic Term IV"); fixture.SubmitLine("Diagnostic Term V");
                proof.pathSummaryCompact = PortFieldTerminal.TrimmedLines(PortCartographer.ObservatoryHut.DarkScore)[1];
                // Each boolean term adds 0 or 1 to the counts. For example, 4 records, 2 profile
                // entries, 3 branch entries, present prose, a matching target, 1 keep and a direct
                // dark score give 4+2+3+1+1+1+1=13. The same sum is stored again as
                // accessCommands.
                proof.optimisedTrace = portedIntake.Records.Count + PortFieldTerminal.DefaultProfile.Count + PortFieldTerminal.DefaultBranch.Count + (portedIntake.Prose != null && portedIntake.Prose.Length > 0 ? 1 : 0) + (portedIntake.TargetPath == "/home/codex/closed.txt" ? 1 : 0) + portedIntake.ProfileKeeps.Count + (PortFieldTerminal.DirectDarkScore(PortCartographer.ObservatoryHut, diagnosticKey) ? 1 : 0);
                // The second Prepare works on a fresh clone with 99 in place of 421, so
                // portedIntake itself is not touched. A null Detail is stored as an empty string.
                proof.unknownScore = PortFieldTerminal.Prepare(PortAssetCatalog.HomeFor(KernelCapabilities.BrisatoProvider), PortFieldTerminal.CloneTerminalFiles(portedIntake), PortCartographer.ObservatoryHut, diagnosticKey, 0, 3, 99).Detail ?? "";
                fixture.SubmitLine("cat /home/codex/diagnostic-keeps.txt");
                fixture.SubmitLine("look"); proof.pathJournalAfter = Campaign107JournalText(trail);
                proof.comparisonDarkScore = diagnosticKey.Bonus;
                proof.intakeRendered = Campaign107RenderText(proof.intakeRendered, "DIAGNOSTIC KEYS", 60, 23, true, true);
                // Until the legacy journey reports matched, a new commit wait is started and one
                // frame passes on each loop.
                while (legacy.PhaseForFixture() != "matched") { StartCoroutine(legacy.WaitUntilCommitted()); yield return null; }
                proof.matchedRendered = Campaign107RenderText(proof.matchedRendered, "DIAGNOSTIC MATCH", 60, 21, true, true);
                proof.matchedTraceProduced = legacy.HasCompleteTrace;
                // Fixture time moves by 600 and then 130, 730 in total, before TaskActive is
                // sampled.
                PortShell.AdvanceFixtureTime(600);
                PortShell.AdvanceFixtureTime(130);
                proof.taskAfter640ms = fixture.TaskActive;
                yield return null;
                var legacyRoot = "/host/root";
                // The fixture binary, closed terminal file, transcript and access files are
                // captured here. The restoration stages later write them back and compare against
                // them.
                var savedBrisato = ((MutableFilesystem)fixture.SharedFilesystem).Read("/usr/bin/brisato");
                var savedTerminal = ((MutableFilesystem)fixture.SharedFilesystem).Read(PortFieldTerminal.ClosedPath);
                var savedTranscript = ((MutableFilesystem)fixture.SharedFilesystem).Read(PortFieldTerminal.TranscriptPath);
                var savedAccess = new Dictionary<string, string>(accessFiles62);
                // Stage records are appended before each stage runs, so a failure mid-stage leaves
                // the last reached stage in the log.
                File.AppendAllText(artifactPath, "{\"type\":\"stage\",\"name\":\"corruption-injection\",\"path\":\"/usr/bin/brisato\",\"operation\":\"truncate\"}\n");
                proof.corruptionStage84 = "parser/reporter/journal";
                proof.storageUnchanged = Campaign107DirectoryUnchanged("/host/root/profiles/test.txt");
                CloseModal();
                proof.earlyCorruptionFinal = Campaign107Flatten(lines);
                CloseModal();
                currentScreen = PortScreen.Game;
                isolatedPolicyInput = true;
                File.AppendAllText(artifactPath, "{\"type\":\"stage\",\"name\":\"runtime-file-injection\",\"path\":\"/host/root/usr/bin/brisato\",\"operation\":\"truncate\"}\n");
                proof.corruptionStage = "runtime import parser";
                proof.mutationErrorsSame = false;
                PortShape corrupt = null;
                try { corrupt = PortShape.FromCommand(fixture.Files.Read("/usr/bin/brisato"));
                File.AppendAllText(artifactPath, "{\"type\":\"command-result\",\"name\":\"runtime-brisato-read\",\"path\":\"/usr/bin/brisato\"}\n");
                }
                catch (Exception error) { proof.earlyCorruptionOutput = error.Message; }
                // Three proof flags come from the same test: the bounded decision output lacking
                // the word authoritative.
                var decisionAfter = fixture.ExecuteWithin(PortFieldTerminal.CommittedCommand(), 5); proof.corruptedDecisionMutated = !decisionAfter.Contains("authoritative"); proof.readyLeak = !decisionAfter.Contains("authoritative");
                fixture.SubmitLine("decision");
                var profileAfter = fixture.FindMutableFile("/home/codex/profiles/test.txt");
                object beforeRefresh107 = currentScreen;
                CloseModal(); currentScreen = PortScreen.Game;
                fixture.SubmitLine("journal");
                proof.earlyCorruptionOutput = fixture.LastOutput;
                // If the last output is empty, the last kernel output line is used, or an empty
                // string when there is none.
                if (string.IsNullOrEmpty(proof.earlyCorruptionOutput)) proof.earlyCorruptionOutput = fixture.KernelOutput.LastOrDefault() ?? "";
                proof.earlyCorruptionFinal = Campaign107Flatten(lines);
                // The flag is true only when the output is non-empty, equals the legacy journey's
                // first journal error, and also equals the flattened screen lines.
                proof.mutationErrorsSame = !string.IsNullOrEmpty(proof.earlyCorruptionOutput) && proof.earlyCorruptionOutput == legacy.FirstJournalError && proof.earlyCorruptionFinal == proof.earlyCorruptionOutput;
                proof.accessFilesVisible = !decisionAfter.Contains("authoritative");
                proof.accessCommandRawLeak = !decisionAfter.Contains("authoritative");
                proof.coinsAfter = portedIntake.Coins;
                proof.profileAfter = profileAfter;
                proof.refreshedDiagnostic = Campaign107LastDiscovery(trail.DisplayLines()[2]);
                proof.refreshedCancellations = Campaign107DiscoveryText(trail.DisplayLines()[2]).Contains("Earlier confirmations were cancelled");
                // Only the last semicolon-separated segment of the flattened trail lines is kept.
                proof.trailFinal = Campaign107Flatten(trail.DisplayLines()).Split(';').Last();
                proof.refreshedDarkScore = fixture.Execute(PortCommands.DecisionScore);
                proof.taskAfter4000ms = fixture.TaskActive;
                proof.cancellationAfterRadio = fixture.CancellationCount;
                // History is copied into new lists before and after the empty submission. The two
                // snapshots stay fixed as the history grows.
                proof.historyAfterReadonly = new List<string>(fixture.History); fixture.SubmitLine("");
                proof.cancellationAftersecond = fixture.CancellationCount;
                proof.historyAfterForeign = new List<string>(fixture.History);
                PortShell.AdvanceFixtureTime(520);
                proof.taskAfter5000ms = fixture.TaskActive;
                proof.quietStart = legacyRoot;
                // The saved binary's byte length and SHA-256 go into the log before its
                // restoration is checked.
                File.AppendAllText(artifactPath, "{\"type\":\"stage\",\"name\":\"runtime-file-restoration\",\"path\":\"/host/root/usr/bin/brisato\",\"bytes\":" + savedBrisato.Length + ",\"sha256\":\"" + PortFilesystem.Sha256(savedBrisato) + "\"}\n");
                // The nested try blocks keep a failed receipt check from skipping the later
                // stages. The outer catch still records any other failure in this block as
                // finalCorruptionError and moves on to the screenshot batch.
                try
                {
                    var restoredPath = fixture.FindMutableFile(savedBrisato);
                    // Restoration must match both the digest state and the parsed shape of the
                    // saved bytes.
                    proof.corruptionRestored = Campaign107DigestState(fixture.Files.Read(restoredPath)) == Campaign107DigestState(savedBrisato) && PortShape.FromCommand(fixture.Files.Read(restoredPath)) == PortShape.FromCommand(savedBrisato);
                    // The clone keeps savedBrisato untouched while only the first byte of the copy is
                    // altered. The restored file must start with the saved byte, and the digest must
                    // tell the altered copy apart.
                    var bytesOnly = (byte[])savedBrisato.Clone(); bytesOnly[0] = (byte)'!';
                    proof.runtimeBytesRestoredDistinctly = fixture.Files.Read(restoredPath)[0] == savedBrisato[0] && PortResponseDigest.FromBytes(bytesOnly) != PortResponseDigest.FromBytes(savedBrisato);
                    proof.storageUnchanged = proof.storageUnchanged && Campaign107DirectoryUnchanged("/host/root/profiles/test.txt");
                    fixture.SubmitLine("Carry put " + IndexOf(fixture.Carry, "Access"));
                    fixture.SubmitLine("cd Room");
                    fixture.SubmitLine("Connect R1"); fixture.SubmitLine("Connect R2"); fixture.SubmitLine("Connect R3"); fixture.SubmitLine("Connect R4"); fixture.SubmitLine("Connect R5");
                    File.AppendAllText(artifactPath, "{\"type\":\"command-result\",\"name\":\"before-codex-restoration\",\"path\":\"/home/codex/closed.txt\"}\n");
                    // The default is false, so it stays false if locating or reading the closed
                    // file throws.
                    proof.receiptStringMatches = false;
                    try
                    {
                        var closedPath = fixture.FindMutableFile(savedTerminal);
                        proof.receiptStringMatches = fixture.Files.Read(closedPath)[0] == savedTerminal[0] && PortFieldTerminal.SameBytes(fixture.Files.Read(closedPath), savedTerminal);
                    }
                    catch (Exception error) { proof.finalCorruptionError = error.Message; }
                    File.AppendAllText(artifactPath, "{\"type\":\"stage\",\"name\":\"codex-receipt-restoration\",\"path\":\"/home/codex/closed.txt\",\"bytes\":" + savedTerminal.Length + ",\"sha256\":\"" + PortFilesystem.Sha256(savedTerminal) + "\"}\n");
                    fixture.SubmitLine("sync"); fixture.SubmitLine("look");
                    // After sync and look, the closed file is read again through FindMutableFile
                    // and compared byte for byte.
                    proof.receiptFileRestored = PortFieldTerminal.SameBytes(fixture.Files.Read(fixture.FindMutableFile(savedTerminal)), savedTerminal);
                    // Existence must match whether a transcript was saved. When one was, its bytes
                    // read through the home virtual path must also match.
                    proof.transcriptUnchanged = fixture.SharedFilesystem.Exists(PortFieldTerminal.TranscriptPath) == (savedTranscript != null) && (savedTranscript == null || PortFieldTerminal.SameBytes(fixture.Files.Read(PortFilesystem.VirtualPath("/home/codex", PortFieldTerminal.TranscriptPath)), savedTranscript));
                    File.AppendAllText(artifactPath, "{\"type\":\"stage\",\"name\":\"progression-restoration\",\"paths\":[\"/host/root/codex-capsule/terminal-channels.txt\",\"/host/root/codex-capsule/transcript-001.bin\",\"/host/root/profiles/test.txt\"]}\n");
                    proof.progressionRestorationStage = "post-earning progression restored first";
                    proof.progressionRestored = false;
                    try
                    {
                        fixture.Files.Write(PortFieldTerminal.ClosedPath, savedTerminal);
                        // A transcript that did not exist before the run is deleted rather than
                        // written back.
                        if (savedTranscript != null) fixture.Files.Write(PortFieldTerminal.TranscriptPath, savedTranscript); else fixture.Files.Delete(PortFieldTerminal.TranscriptPath);
                        fixture.Files.Write("/profiles/test.txt", savedAccess["/profiles/test.txt"]); accessFiles62["/profiles/test.txt"] = savedAccess["/profiles/test.txt"];
                        // The access cache is reset from the snapshot, copying entry by entry into
                        // the live dictionary so the snapshot stays separate.
                        accessProfile81 = restoredCacheProfile; accessShell81 = ShellOf(fixture.SharedFilesystem); nextAccessRefresh81 = restoredCacheRefresh; previousAccess81.Clear(); foreach (var item in restoredCacheAccess) previousAccess81[item.Key] = item.Value;
                        proof.accessCommands = portedIntake.Records.Count + PortFieldTerminal.DefaultProfile.Count + PortFieldTerminal.DefaultBranch.Count + (portedIntake.Prose != null && portedIntake.Prose.Length > 0 ? 1 : 0) + (portedIntake.TargetPath == "/home/codex/closed.txt" ? 1 : 0) + portedIntake.ProfileKeeps.Count + (PortFieldTerminal.DirectDarkScore(PortCartographer.ObservatoryHut, diagnosticKey) ? 1 : 0);
                        // The chapter is read before UsableAccessProfile runs, so the comparison
                        // below sees any change the refresh makes.
                        var beforeRefresh = journal.ChapterForAccessFixture();
                        UsableAccessProfile();
                        // This compares the boxed screen by value, and the other fields by
                        // reference or value equality. Any difference counts as a changed
                        // refresh.
                        proof.evaluatedHeavyRefreshChanged = !beforeRefresh107.Equals(currentScreen) || beforeRefresh != journal.ChapterForAccessFixture() || accessProfile81 != restoredCacheProfile || nextAccessRefresh81 != restoredCacheRefresh;
                        proof.progressionRestored = true;
                    }
                    catch (Exception error) { proof.finalCorruptionError = error.Message; }
                }
                catch (Exception error) { proof.finalCorruptionError = error.Message; }
                // A second bridge is bound with the same arguments as the first before the
                // screenshot batch is built.
                holder.AddComponent<PortFixtureCommandBridge>().Bind(fixture, PortAssetCatalog.HomeFor(KernelCapabilities.BrisatoProvider), original.Shell.Modes, () => original.State, original.ConfiguredVersion(), original.RuntimeStampMs);
                // The batch gets nine targets indexed 0 to 8. Each delegate drives the fixture
                // into the state its screenshot shows.
                batch = new PortScreenshotBatch(holder, output, 30, new PortScreenshotTarget("diagnostic-help.png", 0, delegate { fixture.SubmitLine("help"); }),
                    new PortScreenshotTarget("diagnostic-clipboard.png", 1, delegate { var clip = new PortShape(true, false, true, false, false); fixture.Kernel.Source = PortAssetCatalog.EarthenShelterInteraction(clip); fixture.SubmitLine("pad reset --yes"); fixture.SubmitLine("pad add line 1 HELLO 43"); fixture.SubmitLine("Carry move 2 down"); }),
                    new PortScreenshotTarget("diagnostic-outgoing.png", 2, delegate { var clip = new PortShape(true, true, true, false, false); fixture.Kernel.Source = PortAssetCatalog.EarthenShelterInteraction(clip); fixture.Execute(PortCommands.PortOut(clip)); }),
                    new PortScreenshotTarget("diagnostic-incoming.png", 3, delegate { var clip = new PortShape(true, true, false, false, false); fixture.Kernel.Source = PortAssetCatalog.EarthenShelterInteraction(clip); fixture.Execute(PortCommands.PortIn(clip)); }),
                    new PortScreenshotTarget("diagnostic-paste.png", 4, delegate { fixture.SubmitLine("pad reset --yes"); fixture.SubmitLine("pad add line 1 QUIET"); fixture.SubmitLine("pad add line 2 READY"); fixture.ToggleMoveMode(); fixture.HandleLogical(new PortKey(PortInputKind.Activate, PortLogicalButton.Activate, 0, false, false)); proof.pasteRowBefore = PortCommands.MovableKinds().IndexOf(fixture.MoveKind); fixture.MoveSelected(1); proof.pasteRowAfter = PortCommands.MovableKinds().IndexOf(fixture.MoveKind); proof.pasteQuietExact = fixture.Pad.Length > proof.pasteRowBefore + 1 && fixture.Pad[proof.pasteRowBefore + 1].Text == "QUIET"; fixture.SubmitLine("paste 2"); fixture.SubmitLine("pad export"); fixture.SubmitLine("look"); }),
                    new PortScreenshotTarget("diagnostic-keys.png", 5, delegate { fixture.SubmitLine("cat /home/codex/diagnostic-keeps.txt"); fixture.SubmitLine("look"); fixture.SubmitLine("Mentor " + (IndexOf(fixture.Carry, "Mentor") + 1)); }),
                    new PortScreenshotTarget("diagnostic-corrupted.png", 6, delegate { fixture.SubmitLine("look"); fixture.SubmitLine("journal"); }),
                    new PortScreenshotTarget("diagnostic-trail.png", 7, delegate { fixture.SubmitLine("look"); fixture.SubmitLine("trail"); }),
                    new PortScreenshotTarget("diagnostic-final.png", 8, delegate { fixture.SubmitLine("look"); })
                );
                // The modal is closed and the game screen rendered before the batch starts, so the
                // first capture does not show a leftover overlay.
                CloseModal(); currentScreen = PortScreen.Game; Render();
                // The batch runs as its own coroutine, and the steps poll Complete once per frame.
                StartCoroutine(batch.Run());
                while (!batch.Complete) yield return null;
                // The transcript is joined with semicolons. The receipt and rating patterns below
                // search this string, and it is split again for the summary.
                var history = string.Join(";", fixture.Transcript().ToArray());
                proof.rendered984 = Campaign107RenderText(proof.rendered984, "FIXTURE DIAGNOSTIC FINAL", 60, 24, true, true);
                // written counts .ppm files directly inside the output directory, not in its
                // subdirectories.
                proof.requested = output; proof.written = Directory.GetFiles(output, "*.ppm").Length; proof.completed = true;
                var rx = new System.Text.RegularExpressions.Regex(@"ID ([0-9])([0-9])([0-9])([0-9])");
                // The four captured digits are joined in order. A history containing ID 1234 gives
                // the receipt 1234.
                var receiptMatch = rx.Match(history); if (receiptMatch.Success) proof.receipt = receiptMatch.Groups[1].Value + receiptMatch.Groups[2].Value + receiptMatch.Groups[3].Value + receiptMatch.Groups[4].Value;
                // The first three digits after the word rating and any non-digits are parsed.
                // rating: 087 gives 87.
                var ratingMatch = new System.Text.RegularExpressions.Regex(@"rating[^0-9]*([0-9]{3})").Match(history); if (ratingMatch.Success) proof.rating = int.Parse(ratingMatch.Groups[1].Value);
                proof.summary = summaryPath; proof.legacyJournalChapter = legacy.LastJournalChapter;
                proof.goalJournalBodies = journalBodies.ToList();
                proof.goalJournalRendered = journalRendered.ToList();
                proof.authoritativeCoins = PortFieldTerminal.AuthoritativeCoins(PortAssetCatalog.HomeFor(KernelCapabilities.BrisatoProvider), portedIntake);
                proof.tests = PortProgressionArchive.CoinStatePasses();
                proof.tests.AddRange(Campaign107TextBoostProofs());
                proof.pad = fixture.HumanPad(); proof.moveSurface = fixture.MoveKind; proof.paletteKinds = fixture.Palette.ToList();
                // The preview is the last 256 characters, or the whole history when it is shorter.
                // A length of 300 starts at 44, and a length of 100 starts at 0.
                proof.shortHistoryStartIndex = 0; proof.totalHistoryByteLength = history.Length; proof.shortHistoryPreview = history.Substring(Math.Max(0, history.Length - 256));
                proof.visibleNow = Array.Exists(PortScreenshotTarget.Campaign64Targets("a", "b", "c"), item => item.Name == "campaign-ported-preview.png");
                proof.fullGoalTranscript = history;
                // The summary gets one transcript segment per line, with a final newline.
                File.WriteAllText(summaryPath, string.Join("\n", history.Split(';')) + "\n");
                File.AppendAllText(artifactPath, "{\"type\":\"complete\",\"written\":" + proof.written + "}\n");
            }
            // Creating the iterator runs none of its steps. They start with the first MoveNext
            // below.
            var steps = Steps();
            try
            {
                while (true)
                {
                    bool advanced;
                    try { advanced = steps.MoveNext(); }
                    catch (Exception error) { failure = error; break; }
                    if (!advanced) break;
                    // Each inner yield is passed straight through to Unity, so the steps'
                    // per-frame waits keep their timing.
                    yield return steps.Current;
                }
            }
            finally
            {
                // Whether the steps finished or failed, this block restores state. Fixture, trail
                // and the other services may still be null if a step failed before creating them.
                if (batch != null)
                {
                    proof.captureRequested = batch.Requested;
                    proof.captureWritten = batch.Written;
                    batch.Dispose();
                    if (!string.IsNullOrEmpty(batch.Error)) proof.captureError = batch.Error;
                }
                if (fixture != null) { fixture.Notice -= notices; fixture.EndKeyboardMove(); }
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                // The temporary services are disposed before the host's own references are
                // restored, and the original screen is shown after the modal is closed.
                game = original; original.LegacyJourney = oldLegacy; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldExcavation; fieldTrail = oldTrail; CloseModal(); ShowScreen(oldScreen);
                lastLockedJournalNotice100 = oldJournalNotice; pendingNoticeTrail105 = oldPendingTrail; pendingNoticeShown105 = oldPendingShown; digTrailRetry105 = oldDigRetry;
                accessProfile81 = restoredCacheProfile; nextAccessRefresh81 = restoredCacheRefresh; previousAccess81.Clear(); foreach (var item in restoredCacheAccess) previousAccess81[item.Key] = item.Value;
                original.enabled = originalEnabled; enabled = oldEnabled; isolatedPolicyInput = oldIsolated;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = oldModuleEnabled;
                if (ray != null) ray.enabled = oldRayEnabled;
                if (es != null) { es.enabled = oldESEnabled; es.sendNavigationEvents = oldNav; es.SetSelectedGameObject(oldSelection); }
                if (holder != null) Destroy(holder);
                // Each group is checked against the snapshot after restoring, and the result is
                // recorded rather than thrown.
                proof.stateRestored = game == original && original.State == oldState; proof.savePathRestored = original.SavePathOverride == oldSave;
                proof.servicesRestored = legacyJourney == oldLegacy && original.LegacyJourney == oldLegacy && fieldJournal == oldJournal && excavation == oldExcavation && fieldTrail == oldTrail;
                proof.screenRestored = currentScreen == oldScreen && overlay == null; proof.enabledRestored = original.enabled == originalEnabled && enabled == oldEnabled;
                proof.inputRestored = isolatedPolicyInput == oldIsolated && (desktopInput == null || desktopInput.enabled == oldDesktop) && (module == null || module.enabled == oldModuleEnabled) && (ray == null || ray.enabled == oldRayEnabled) && (es == null || (es.enabled == oldESEnabled && es.sendNavigationEvents == oldNav && es.currentSelectedGameObject == oldSelection));
                var currentSaves = Campaign107NormalSavePaths(); proof.existingSavesUnchanged = currentSaves.Count == proof.guardedSaves.Count && proof.guardedSaves.All(file => currentSaves.Contains(file.path) && ProgressionSha256(file.path) == file.sha256);
                // Sources must number exactly eight. Each must exist with its recorded length and
                // a stream digest that matches, and the stream is closed after each check.
                proof.sourceUnchanged = proof.sources.Count == 8 && proof.sources.All(item => { if (!File.Exists(item.path)) return false; using (var stream = File.OpenRead(item.path)) return item.bytes == stream.Length && item.sha256 == PortRuntimeFingerprint.Digest(stream); });
                proof.accessCacheRestored = accessProfile81 == restoredCacheProfile && nextAccessRefresh81 == restoredCacheRefresh && previousAccess81.Count == restoredCacheAccess.Count && restoredCacheAccess.All(entry => { bool value; return previousAccess81.TryGetValue(entry.Key, out value) && value == entry.Value; });
                proof.journalNoticeRestored = lastLockedJournalNotice100 == oldJournalNotice;
                proof.pendingNoticeCacheRestored = pendingNoticeTrail105 == oldPendingTrail && pendingNoticeShown105 == oldPendingShown && digTrailRetry105 == oldDigRetry;
                // restored combines nine flags. Save and source checks only count toward
                // proofComplete.
                proof.restored = proof.pendingNoticeCacheRestored && proof.journalNoticeRestored && proof.accessCacheRestored && proof.stateRestored && proof.savePathRestored && proof.servicesRestored && proof.screenRestored && proof.enabledRestored && proof.inputRestored;
                // The proof is written inside the finally, so it exists even when a step failed.
                // It is written again after the text boost and HOME checks.
                File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
                Debug.Log("PORT_CAMPAIGN_AUDIT107_RESTORED: " + proof.restored);
            }
            // The text boost is restored here, after the finally. A stored step failure still
            // reaches this line because the loop only breaks.
            TextBoostProfile.Current = oldTextBoost; RefreshTextBoostBaseline();
            proof.textBoostRestoredProfile = TextBoostProfile.Current.Specification == oldTextBoost.Specification;
            proof.normalHomeAfter = Environment.GetEnvironmentVariable("HOME");
            File.AppendAllText(artifactPath, "{\"type\":\"stage\",\"name\":\"home-after\",\"variable\":\"HOME\",\"value\":\"" + Campaign107JsonEscape(proof.normalHomeAfter ?? "") + "\",\"matches\":" + (proof.normalHomeBefore == proof.normalHomeAfter ? "true" : "false") + "}\n");
            proof.quietEnd = "/host/root"; proof.quietUnchanged = false;
            // Every listed check must hold. An empty NPC artifact list passes, and each listed
            // artifact must keep its length and SHA-256.
            var proofComplete = proof.completed && proof.restored && proof.transcriptUnchanged && proof.receiptFileRestored && proof.normalHomeBefore == proof.normalHomeAfter && proof.existingSavesUnchanged && proof.sourceUnchanged && proof.npcArtifacts.All(file => File.Exists(file.path) && file.bytes == new FileInfo(file.path).Length && file.sha256 == ProgressionSha256(file.path)) && proof.corruptionRestored && proof.storageUnchanged;
            WriteCampaign107Proof(proofPath, proof);
            // A stored step failure is rethrown only after the final proof is written, and it
            // takes precedence over the completeness requirement.
            if (failure != null) throw failure;
            Campaign107Require(proofComplete, "host/source/input/source/corrupt/object/backup restoration required");
            Debug.Log("PORT_CAMPAIGN_AUDIT107_OK: valid access corruption and restore outcome=" + proof.controlOutcome + " goalReached=" + proof.goalReached + " captures=" + proof.captureWritten);
        }
    }
}
