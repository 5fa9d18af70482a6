/*
 * Runs a standalone self-test of the hunt-report feature against real `PortGame` instances and
 * writes the results to a JSON report. `Run` first hashes the watched source files and the
 * player's normal save files. It then drives a `Session` through twelve phases in order, and each
 * phase builds throwaway `Fixture` profiles that save into the run's own output folder. Private
 * game members are reached through reflection helpers, and exceptions raised through reflection
 * are unwrapped by `Cause`. The report is always written in `finally`. Afterwards `Run` throws
 * unless every phase passed, every fixture object was destroyed and the normal saves still match
 * their starting hashes.
 */
namespace AlbeTec
{
    using System; using System.Collections.Generic; using System.IO; using System.Linq;
    using System.Reflection; using System.Security.Cryptography; using UnityEngine;
    public static class PortHuntReport124SelfTest
    {
        /// <summary>
        /// Flags for public instance members, used both to look up the report API and to check that
        /// the report type has no public fields.
        /// </summary>
        private const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;
        /// <summary>
        /// Lets `Call` and `Field` reach the game's non-public instance methods and fields.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Uses the argument after `-portHuntTestOutput` as the output root. If the flag is
        /// missing, or is the last argument, it falls back to `../Logs/PortHuntReport124` resolved
        /// against the current directory.
        /// </summary>
        public static void RunStandalone124() { var a = Environment.GetCommandLineArgs(); int i = Array.IndexOf(a, "-portHuntTestOutput"); Run(i >= 0 && i + 1 < a.Length ? a[i + 1] : Path.GetFullPath("../Logs/PortHuntReport124")); }
        /// <summary>
        /// Outcome of one named phase. `error` holds the unwrapped exception text when the phase
        /// fails, and `assertions` counts only the checks made while the phase was active.
        /// </summary>
        [Serializable] private sealed class Phase { public string name; public bool passed; public int assertions; public string error = ""; }
        /// <summary>
        /// Pairs a file path with its SHA-256 hex digest. A file that does not exist is recorded
        /// with the digest "absent".
        /// </summary>
        [Serializable] private sealed class Source { public string path; public string sha256; }
        /// <summary>
        /// Root object handed to `JsonUtility`, so only these public fields reach the JSON file.
        /// The fixture counters feed `objectsDestroyed`, and `normalSaves` holds the baseline for
        /// `normalSavesUnchanged`.
        /// </summary>
        [Serializable] private sealed class Report { public int version = 124, assertions, passedPhases, fixtureObjects, fixtureObjectsDestroyed; public string error = "", output, policy = "Isolated GUID profiles; explicit controlled Core HP/ownership/Stage fixtures. No natural progression, visual/input, attribution, DPS or balance claim. New-feature API RED is not an old bug. No normal profile imported or mutated."; public List<Phase> phases = new List<Phase>(); public List<Source> sources = new List<Source>(), normalSaves = new List<Source>(); public List<string> fixtureProfiles = new List<string>(); public bool completed, objectsDestroyed, normalSavesUnchanged; public string utc; }
        public static void Run(string directory)
        {
            // A UTC timestamp plus a GUID gives each run its own folder, so fixture profiles and
            // reports from different runs never collide.
            string root = Path.GetFullPath(directory), output = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(output);
            var s = new Session(output); Exception failure = null;
            // Records digests of the core source files under `Assets/Scripts/Core`, so a report
            // can be matched to the code it ran against.
            foreach (string name in new[] { "PortHuntReport124SelfTest.cs", "PortHuntReport124SelfTest.cs.meta", "PortGame.HuntReport124.cs", "PortGame.Combat.cs", "PortGame.cs" }) { string p = Path.Combine(Application.dataPath, "Scripts/Core", name); s.r.sources.Add(new Source { path = p, sha256 = Hash(p) }); }
            // Baseline hashes of the player's real save files, taken before any fixture exists.
            foreach (string p in NormalPaths()) s.r.normalSaves.Add(new Source { path = p, sha256 = Hash(p) });
            // `finally` runs even when a phase throws, so the report is always written. The saves
            // count as unchanged only if the same set of paths still exists and each hash matches.
            // An added file changes the count, and a deleted file fails the `Contains` check.
            try { s.Run(); s.r.completed = true; } catch (Exception e) { failure = Cause(e); s.r.error = failure.ToString(); } finally { s.r.objectsDestroyed = s.r.fixtureObjects == s.r.fixtureObjectsDestroyed; string[] paths = NormalPaths(); s.r.normalSavesUnchanged = paths.Length == s.r.normalSaves.Count && s.r.normalSaves.All(x => paths.Contains(x.path) && Hash(x.path) == x.sha256); File.WriteAllText(Path.Combine(output, "hunt-report124-selftest.json"), JsonUtility.ToJson(s.r, true)); }
            // Any one of the four conditions fails the run. The unwrapped cause is attached as the
            // inner exception, and the message includes the report folder.
            if (failure != null || !s.r.completed || !s.r.objectsDestroyed || !s.r.normalSavesUnchanged) throw new InvalidOperationException("PORT_HUNT124_TEST_FAILED: " + s.r.error + " report=" + output, failure);
            Debug.Log("PORT_HUNT124_SELFTEST_OK: phases=" + s.r.passedPhases + " assertions=" + s.r.assertions + " report=" + output);
        }
        /// <summary>
        /// Reads a public property by name. A misspelled name leaves `GetProperty` returning null,
        /// so the `GetValue` call throws.
        /// </summary>
        private static object Get(object o, string name) { return o.GetType().GetProperty(name).GetValue(o); }
        /// <summary>
        /// Converts any numeric property to double, so int counts and double metrics can both go
        /// through `Near`.
        /// </summary>
        private static double Number(object o, string name) { return Convert.ToDouble(Get(o, name)); }
        /// <summary>
        /// Turns any enumerable property into a string array, which lets `SequenceEqual` compare
        /// the report's lists whatever their concrete type.
        /// </summary>
        private static string[] Strings(object o, string name) { return ((System.Collections.IEnumerable)Get(o, name)).Cast<object>().Select(x => Convert.ToString(x)).ToArray(); }
        /// <summary>
        /// Invokes a non-public `PortGame` method. Exceptions thrown inside it arrive wrapped in
        /// `TargetInvocationException`.
        /// </summary>
        private static object Call(PortGame g, string n, params object[] a) { return typeof(PortGame).GetMethod(n, Private).Invoke(g, a); }
        private static void Field(PortGame g, string n, object v) { typeof(PortGame).GetField(n, Private).SetValue(g, v); }
        /// <summary>
        /// Unwraps nested `TargetInvocationException`s recursively, so the logged error is the one
        /// thrown inside the game code.
        /// </summary>
        private static Exception Cause(Exception e) { return e is TargetInvocationException && e.InnerException != null ? Cause(e.InnerException) : e; }
        /// <summary>
        /// Upserts a level entry by id, so calling it twice for the same skill never adds a
        /// duplicate.
        /// </summary>
        private static void Set(List<PortLevel> list, string id, int level) { PortLevel x = list.FirstOrDefault(y => y.id == id); if (x == null) list.Add(new PortLevel(id, level)); else x.level = level; }
        /// <summary>
        /// Returns uppercase hex with the dashes removed, or the literal "absent". A file that is
        /// missing both before and after the run therefore compares as unchanged.
        /// </summary>
        private static string Hash(string path) { if (!File.Exists(path)) return "absent"; using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }
        /// <summary>
        /// Only top-level brisato-* files are watched. The ordinal sort keeps the order stable across
        /// runs.
        /// </summary>
        private static string[] NormalPaths() { return Directory.Exists(Application.persistentDataPath) ? Directory.GetFiles(Application.persistentDataPath, "brisato-*", SearchOption.TopDirectoryOnly).OrderBy(x => x, StringComparer.Ordinal).ToArray() : new string[0]; }
        /// <summary>
        /// Fingerprints the file and every sibling whose name starts with it, such as `.bak` or
        /// `.chronicle.json` companions, as `name:hash` pairs joined with "|". Any write, addition
        /// or removal among them changes the string.
        /// </summary>
        private static string Family(string path) { return string.Join("|", Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + "*").OrderBy(x => x, StringComparer.Ordinal).Select(x => Path.GetFileName(x) + ":" + Hash(x))); }
        /// <summary>
        /// Holds the report and the active phase while the phases run, and gives fixtures access to
        /// `Check`.
        /// </summary>
        private sealed class Session
        {
            /// <summary>
            /// `phase` is non-null only while `Phase` is running an action, so assertions made
            /// outside a phase count only toward the total.
            /// </summary>
            public readonly Report r; private Phase phase;
            public Session(string output) { r = new Report { output = output, utc = DateTime.UtcNow.ToString("O") }; }
            /// <summary>
            /// The counters go up before the result is tested, so a failing assertion is counted
            /// too. A false result throws, which aborts the phase.
            /// </summary>
            public void Check(bool ok, string message) { r.assertions++; if (phase != null) phase.assertions++; if (!ok) throw new InvalidOperationException("PORT_HUNT124_TEST_FAILED: " + message); }
            /// <summary>
            /// Absolute tolerance of 0.0001, with NaN and infinity rejected outright. The message
            /// carries both values for diagnosis.
            /// </summary>
            private void Near(double actual, double expected, string message) { Check(!double.IsNaN(actual) && !double.IsInfinity(actual) && Math.Abs(actual - expected) < 0.0001, message + " actual=" + actual + " expected=" + expected); }
            /// <summary>
            /// Records the phase before running it. On failure it stores the unwrapped error and
            /// rethrows, so later phases never run. `finally` clears the current phase either way.
            /// </summary>
            private void Phase(string name, Action action) { phase = new Phase { name = name }; r.phases.Add(phase); try { action(); phase.passed = true; r.passedPhases++; } catch (Exception e) { phase.error = Cause(e).ToString(); throw; } finally { phase = null; } }
            /// <summary>
            /// The one-element array receives the out argument through reflection. With `expected =
            /// false`, it requires both a false return and a null value. For example, a fresh
            /// fixture must give `(false, null)`.
            /// </summary>
            private object Last(PortGame g, bool expected = true) { object[] a = new object[1]; bool ok = (bool)typeof(PortGame).GetMethod("TryGetLastHuntReport124", Public).Invoke(g, a); Check(ok == expected && (expected ? a[0] != null : a[0] == null), "TryGetLast result/null contract expected=" + expected); return a[0]; }
            /// <summary>
            /// Checks the three report metrics against the values the test has traced by hand.
            /// `lost` defaults to 0 for phases where the player takes no damage.
            /// </summary>
            private void Metrics(object report, double damage, int contacts, double lost = 0) { Near(Number(report, "DamageApplied"), damage, "actual capped enemy HP loss"); Near(Number(report, "DamageContacts"), contacts, "positive resolved damage contacts"); Near(Number(report, "HealthLost"), lost, "actual capped own HP loss"); }
            /// <summary>
            /// A manual exit must succeed and must leave a report behind, which is then returned
            /// for metric checks.
            /// </summary>
            private object Exit(Fixture f) { Check(f.g.ExitCombat(), "native Exit"); return Last(f.g); }
            /// <summary>
            /// Uses the enemy's own position as the hit point, or `(0, 0)` for a null enemy. Only
            /// the proc phase passes `effects` as true.
            /// </summary>
            private void Damage(Fixture f, PortEnemy e, float amount, bool effects = false) { Call(f.g, "DamageEnemy", e, amount, e == null ? 0f : e.x, e == null ? 0f : e.y, effects); }
            /// <summary>
            /// Calls `SkillCount` by reflection, because the report type is only known at run time.
            /// </summary>
            private int Casts(object report, string id) { return (int)report.GetType().GetMethod("SkillCount").Invoke(report, new object[] { id }); }
            public void Run()
            {
                // Verifies the shape of the API through reflection before any behaviour is tested.
                // `GetSetMethod(true)` also finds private setters, so a property counts as
                // getter-only only if it has no setter at all.
                Phase("01-new-feature-immutable-api", () =>
                {
                    var t = typeof(PortGame).Assembly.GetType("AlbeTec.PortHuntReport124"); Check(t != null, "new immutable report type exists"); Check(t.IsSealed && t.GetFields(Public).Length == 0, "sealed report exposes no mutable fields");
                    foreach (string name in new[] { "Outcome", "CombatSeconds", "DamageApplied", "HealthLost", "DamageContacts", "Stage", "BiomeId", "ExpeditionId", "ChronicleModeId", "Focus", "WeaponIds", "AllyIds", "SkillIds" }) { PropertyInfo p = t.GetProperty(name, Public); Check(p != null && p.GetSetMethod(true) == null, "getter-only property " + name); } foreach (string name in new[] { "CombatSeconds", "DamageApplied", "HealthLost" }) Check(t.GetProperty(name).PropertyType == typeof(double), "double metric " + name);
                    Check(t.GetMethod("SkillCount", new[] { typeof(string) }) != null, "safe readable skill counts"); MethodInfo m = typeof(PortGame).GetMethod("TryGetLastHuntReport124", Public); Check(m != null && m.ReturnType == typeof(bool) && m.GetParameters()[0].IsOut, "bool TryGetLast out API");
                    // A freshly started profile must have no report.
                    using (Fixture f = new Fixture(this)) Last(f.g, false);
                });
                Phase("02-normal-overkill-zero-dead-null", () =>
                {
                    // Worked example: 25 HP takes 10, leaving 15, then 1000, leaving -985. The
                    // report must count only the 10 + 15 HP actually removed across two contacts.
                    // Hits on the dead enemy, on null and for zero damage add nothing.
                    using (Fixture f = new Fixture(this)) { f.Begin(); PortEnemy e = f.Enemy(25); Damage(f, e, 10); Near(e.health, 15, "native normal damage still10"); Damage(f, e, 1000); Near(e.health, -985, "native overkill simulation unchanged"); Damage(f, e, 9); Damage(f, null, 9); PortEnemy z = f.Enemy(100); Damage(f, z, 0); object r = Exit(f); Metrics(r, 25, 2); Near(Number(r, "CombatSeconds"), 0, "zero-duration report is finite0"); Check((string)Get(r, "Outcome") == "Exit", "Exit outcome"); }
                });
                Phase("03-armor-critical-apex-formulas", () =>
                {
                    // Each mode uses a fresh fixture, so its settings cannot leak into the next
                    // mode. A 10-point hit is expected to land as 8.5 against armor, 20 as a
                    // critical and 120 under apex. The report must match the HP that was really
                    // lost.
                    foreach (string mode in new[] { "armor", "critical", "apex" }) using (Fixture f = new Fixture(this)) { f.Begin(); PortEnemy e = f.Enemy(1000); float expected = 10; if (mode == "armor") { f.g.State.activeBiome = "amberSavanna"; e.variant = "ankylosaur"; expected = 8.5f; } if (mode == "critical") { f.g.State.critChance = 1; expected = 20; } if (mode == "apex") { Field(f.g, "apexRemaining", 12f); expected = 120; } Damage(f, e, 10); Near(e.health, 1000 - expected, "native " + mode + " concrete HP"); Metrics(Exit(f), expected, 1); }
                });
                Phase("04-charm-dots-chain-cleave-echo", () =>
                {
                    // A stationary charmed ally overlapping the enemy deals its 7 charm damage
                    // during one tick, and that contact is counted.
                    using (Fixture f = new Fixture(this)) { f.Begin(); PortEnemy e = f.Enemy(100, 100); f.g.State.charmedZombies.Add(new PortEnemy { x = e.x, y = e.y, radius = 10, charmDuration = 5, charmDamage = 7, speed = 0 }); Call(f.g, "MoveCharmed", .1f); Near(e.health, 93, "charmed contact7"); Metrics(Exit(f), 7, 1); }
                    // Over half a second, poison and burn take 0.5 and 0.8, leaving 98.7. These
                    // count as two contacts totalling 1.3.
                    using (Fixture f = new Fixture(this)) { f.Begin(); PortEnemy e = f.Enemy(100); e.poisonTimer = 1; e.burnTimer = 1; Call(f.g, "MoveEnemies", .5f); Near(e.health, 98.7, "poison .5 plus burn .8"); Metrics(Exit(f), 1.3, 2); }
                    // Two enemies sit 30 units apart. Chain and cleave are expected to hit the
                    // root for 10 and the second enemy for 5, giving 15. Echo is expected to hit
                    // the root twice, giving 20, and leave the second enemy at 100.
                    foreach (string mode in new[] { "chain", "cleave", "echo" }) using (Fixture f = new Fixture(this)) { f.Begin(); PortEnemy a = f.Enemy(100, 100), b = f.Enemy(100, 130); if (mode == "chain") f.g.State.chainCount = 1; if (mode == "cleave") f.g.State.cleaveTargets = 1; if (mode == "echo") f.g.State.spellEchoChance = 1; Damage(f, a, 10, true); Near(a.health, mode == "echo" ? 80 : 90, "proc root HP " + mode); Near(b.health, mode == "echo" ? 100 : 95, "proc second HP " + mode); Metrics(Exit(f), mode == "echo" ? 20 : 15, 2); }
                });
                Phase("05-own-contact-heal-guard-invincible-aura-clamp", () =>
                {
                    // An enemy at offset 0 touches the player for 10, and the heal restores it.
                    // Resetting `contactTimer` re-arms contact each time. Guard, invincibility and
                    // flat reduction must each block the hit, so the report shows only the first
                    // 10 lost.
                    using (Fixture f = new Fixture(this)) { f.Begin(); PortEnemy e = f.Enemy(100, 0); Call(f.g, "MoveEnemies", 0f); Near(f.g.State.currentHealth, f.g.State.maxHealth - 10, "contact10"); Check(f.g.UseSkill("healSkill"), "accepted heal"); Near(f.g.State.currentHealth, f.g.State.maxHealth, "heal restored health"); e.contactTimer = 0; f.g.State.echoGuardTimer = 5; f.g.State.echoGuardCharges = 1; Call(f.g, "MoveEnemies", 0f); Near(f.g.State.currentHealth, f.g.State.maxHealth, "guard no loss"); e.contactTimer = 0; f.g.State.invincibleTimer = 5; Call(f.g, "MoveEnemies", 0f); Near(f.g.State.currentHealth, f.g.State.maxHealth, "invincible contact no loss"); e.contactTimer = 0; f.g.State.invincibleTimer = 0; f.g.State.flatDamageReduction = 100; Call(f.g, "MoveEnemies", 0f); Near(f.g.State.currentHealth, f.g.State.maxHealth, "armor absorbs contact"); Metrics(Exit(f), 0, 0, 10); }
                    // Starting at 4 HP, a boss aura of 15 drops health to -11. `HealthLost` must
                    // be capped at the 4 HP actually held, and `Die` yields a "Death" report.
                    using (Fixture f = new Fixture(this)) { f.Begin(); f.g.State.currentHealth = 4; PortEnemy boss = f.Enemy(100, 70, true); boss.auraRadius = 100; Call(f.g, "MoveEnemies", 0f); Near(f.g.State.currentHealth, -11, "native boss aura15 unchanged"); Call(f.g, "Die"); object r = Last(f.g); Metrics(r, 0, 0, 4); Check((string)Get(r, "Outcome") == "Death", "Death outcome"); }
                });
                Phase("06-target-mode-miss-cooldown-accepted-casts", () =>
                {
                    // A target skill only counts once its click lands, so a miss on an empty
                    // canvas leaves `focusShot` at 0. A cast refused by cooldown is not counted
                    // either. Null and unknown ids must return 0 rather than throw.
                    using (Fixture f = new Fixture(this)) { f.Begin(); Check(f.g.UseSkill("focusShot"), "enter target mode"); Check(!f.g.CanvasClick(0, 0), "target miss rejected"); Check(f.g.UseSkill("freezeSkill") && !f.g.UseSkill("freezeSkill"), "first instant accepted cooldown reject"); Check(f.g.UseSkill("meteor") && f.g.CanvasClick(0, 0), "meteor placement accepted without enemy"); object r = Exit(f); Check(Casts(r, "focusShot") == 0 && Casts(r, "freezeSkill") == 1 && Casts(r, "meteor") == 1 && Casts(r, null) == 0 && Casts(r, "unknown") == 0, "accepted calls only, safe unknown/null"); Metrics(r, 0, 0); }
                });
                Phase("07-final-instant-and-target-cast-before-freeze", () =>
                {
                    // A 1-HP boss dies to the final cast, and the Victory snapshot must already
                    // include that cast. A second exit then fails and leaves the same instance in
                    // place.
                    foreach (string mode in new[] { "shockwave", "focusShot" }) using (Fixture f = new Fixture(this)) { f.Begin(); PortEnemy e = f.Enemy(1, 50, true); Check(f.g.UseSkill(mode), "accepted final cast " + mode); if (mode == "focusShot") Check(f.g.CanvasClick(e.x, e.y), "accepted final target"); object r = Last(f.g); Check((string)Get(r, "Outcome") == "Victory" && Casts(r, mode) == 1, "final skill in Victory snapshot " + mode); Metrics(r, 1, 1); Check(!f.g.ExitCombat() && r == Last(f.g), "repeat terminal cannot replace snapshot"); }
                });
                Phase("08-native-duration-start-copies-and-readonly", () =>
                {
                    // Loadout ids are captured at start, then the runtime lists are cleared. The
                    // report must still show the starting copies. One 1/16-second tick must appear
                    // unrounded, and a stage change after start must not alter the reported stage
                    // 1.
                    using (Fixture f = new Fixture(this)) { f.g.State.allyUpgrades.Add(new PortLevel("nessie", 1)); Check(f.g.StartCombat(), "roster start"); string[] weapons = f.g.State.orbitals.Select(x => x.weaponId).ToArray(), allies = f.g.State.allies.Select(x => x.id).ToArray(); f.g.State.orbitals.Clear(); f.g.State.allies.Clear(); f.Quiet(); Call(f.g, "CombatTick", .0625f); f.g.State.currentStageLevel = 2; object r = Exit(f); Near(Number(r, "CombatSeconds"), .0625, "existing unrounded combatDuration"); Check((int)Get(r, "Stage") == 1 && (string)Get(r, "BiomeId") == "jungle" && (string)Get(r, "ExpeditionId") == "standard", "start metadata copied"); Check(Strings(r, "WeaponIds").SequenceEqual(weapons) && Strings(r, "AllyIds").SequenceEqual(allies), "start loadout copies independent of cleared runtime lists"); foreach (string name in new[] { "WeaponIds", "AllyIds", "SkillIds" }) { object value = Get(r, name); Check(!(value is string[]), "no public mutable array " + name); var list = value as IList<string>; if (list != null) { Check(list.IsReadOnly, "readonly list " + name); bool denied = false; try { list.Add("foreign"); } catch (NotSupportedException) { denied = true; } Check(denied, "mutation denied " + name); } }
                    }
                });
                Phase("09-failed-start-pending-choice-new-run", () =>
                {
                    // Prestige upgrades are cleared first, so the first start has no choice step.
                    // Auto-combat blocks a restart, and a start that stops on a pending choice is
                    // not yet combat. Both keep the old report. Only the real choice starts a new
                    // run, which clears the report, while the earlier snapshot keeps its "Exit"
                    // outcome.
                    using (Fixture f = new Fixture(this, true, true)) { f.g.State.prestigeUpgrades.Clear(); f.Begin(); object first = Exit(f); f.g.State.autoCombat.active = true; Check(!f.g.StartCombat() && first == Last(f.g), "rejected start keeps last"); f.g.State.autoCombat.active = false; f.g.State.prestigeUpgrades.Add(new PortLevel("combatChoices", 1)); Check(f.g.StartCombat() && f.g.PendingCombatChoice && !f.g.State.inCombat && first == Last(f.g), "pending choice is no new collector"); Check(!f.g.ChooseCombatBuff("not-offered") && first == Last(f.g), "bad choice keeps last"); Check(f.g.ChooseCombatBuff(f.g.BuffChoiceIds[0]), "real choice begins"); Last(f.g, false); Metrics(Exit(f), 0, 0); Check((string)Get(first, "Outcome") == "Exit", "old caller snapshot remains immutable"); }
                });
                Phase("10-binding-owner-profile-state-mode-and-load", () =>
                {
                    // Changing the profile path, replacing the state or flipping `IsJourney` must
                    // hide the report. The test expects it to stay hidden after the original
                    // values are restored. It must also stay hidden after a later exit when the
                    // change happened mid-combat.
                    foreach (string mode in new[] { "profile", "state", "journey" }) foreach (bool menu in new[] { false, true }) using (Fixture f = new Fixture(this)) { f.Begin(); if (!menu) Exit(f); PortState state = f.g.State; string path = f.g.SavePathOverride; bool journey = f.g.IsJourney; if (mode == "profile") f.g.SavePathOverride = path + ".other"; if (mode == "state") f.g.State = new PortState(); if (mode == "journey") typeof(PortGame).GetProperty("IsJourney").GetSetMethod(true).Invoke(f.g, new object[] { false }); Last(f.g, false); f.g.State = state; f.g.SavePathOverride = path; typeof(PortGame).GetProperty("IsJourney").GetSetMethod(true).Invoke(f.g, new object[] { journey }); Last(f.g, false); if (menu) { f.g.ExitCombat(); Last(f.g, false); } }
                    // A report is not visible from another fixture. A path with a "." segment
                    // still resolves to the same profile and sees it. A successful `Load` clears
                    // it.
                    using (Fixture owner = new Fixture(this), other = new Fixture(this)) { owner.Begin(); Exit(owner); Last(other.g, false); string original = owner.g.SavePathOverride; owner.g.SavePathOverride = Path.Combine(Path.GetDirectoryName(original), ".", Path.GetFileName(original)); Last(owner.g); owner.g.SavePathOverride = original; Check((bool)Call(owner.g, "Load"), "actual successful native Load"); Last(owner.g, false); }
                    // Both the save and its `.bak` copy are corrupted, so `Load` must fail and
                    // leave the same report instance in place.
                    using (Fixture f = new Fixture(this)) { f.Begin(); Exit(f); object valid = Last(f.g); File.WriteAllText(f.path, "invalid{"); if (File.Exists(f.path + ".bak")) File.WriteAllText(f.path + ".bak", "invalid{"); Check(!(bool)Call(f.g, "Load") && valid == Last(f.g), "rejected Load retains same valid state report"); }
                });
                Phase("11-focus-chronicle-start-and-original", () =>
                {
                    // Stage, Chronicle mode and focus are all set before `StartFocusCombat112`, so
                    // the start snapshot must reflect all three.
                    using (Fixture f = new Fixture(this)) { f.g.State.currentStageLevel = 5; f.Chronicle("standard"); Check(f.g.StartFocusCombat112(new[] { "sword" }, null), "controlled unlocked focus start"); object r = Exit(f); Check((bool)Get(r, "Focus") && (string)Get(r, "ChronicleModeId") == "standard" && (int)Get(r, "Stage") == 5, "focus and Chronicle initialized before start snapshot"); }
                    using (Fixture f = new Fixture(this)) { f.Chronicle("frenzy"); f.Begin(); Check((string)Get(Exit(f), "ChronicleModeId") == "frenzy", "Chronicle start snapshot follows native mode init"); }
                    // A fixture built with `journey = false` starts through `StartAdventure`. It
                    // must report no focus and the standard Chronicle mode.
                    using (Fixture f = new Fixture(this, false)) { f.Begin(); object r = Exit(f); Check(!(bool)Get(r, "Focus") && (string)Get(r, "ChronicleModeId") == "standard", "Original manual report"); }
                });
                Phase("12-getter-no-io-reward-schema-or-auto-report", () =>
                {
                    // Thirty reads must return the same instance. Neither the state JSON nor the
                    // save-file family may change, and the saved text must not contain report
                    // field names. A Journey profile that is refused auto-combat keeps its report.
                    using (Fixture f = new Fixture(this)) { f.Begin(); Exit(f); string json = JsonUtility.ToJson(f.g.State), family = Family(f.path); object r = Last(f.g); for (int i = 0; i < 30; i++) Check(r == Last(f.g), "stable pure getter snapshot"); Check(json == JsonUtility.ToJson(f.g.State) && family == Family(f.path), "getter no state/reward/save mutation"); Check(!File.ReadAllText(f.path).Contains("HuntReport") && !File.ReadAllText(f.path).Contains("DamageApplied"), "no report schema persisted"); f.g.State.achievementStats.prestigeCount = 1; Check(!f.g.ToggleAutoCombat() && r == Last(f.g), "Journey without Stage5 receipt/ally correctly rejects Auto and keeps report"); }
                    // On an eligible Original profile, auto-combat starts, ticks once for a second
                    // and stops. None of this replaces the manual report.
                    using (Fixture f = new Fixture(this, false)) { f.g.State.allyUpgrades.Add(new PortLevel("nessie", 1)); f.g.State.achievementStats.prestigeCount = 1; f.Begin(); object r = Exit(f); Check(f.g.ToggleAutoCombat() && f.g.State.autoCombat.active, "eligible Original native Auto starts"); Call(f.g, "AutoCombatTick", 1f); Check(r == Last(f.g), "accepted Auto creates no manual report"); Check(f.g.ToggleAutoCombat(), "native Auto stops"); }
                });
            }
        }
        /// <summary>
        /// Disposable, isolated game profile. Creating one counts a Unity object and `Dispose`
        /// counts its destruction, so the two counters match only when every fixture is cleaned up.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            /// <summary>
            /// `path` is a fresh JSON file inside the run's output folder, so fixtures never touch
            /// the normal saves. `legacy` is set only after `Chronicle` runs.
            /// </summary>
            public readonly GameObject holder; public readonly PortGame g; public readonly string path; private readonly Session session; public PortLegacyJourney legacy;
            /// <summary>
            /// The component is disabled, so Unity does not call its `Update`, and time moves only
            /// through explicit ticks. The state is reset to stage 1 with only the sword and all
            /// seven skills at level 1, and then checkpointed. If this constructor throws after the
            /// object is counted, `Dispose` never runs and the run is reported as leaving objects
            /// behind.
            /// </summary>
            public Fixture(Session s, bool journey = true, bool choices = false) { session = s; path = Path.Combine(s.r.output, "fixture-" + Guid.NewGuid().ToString("N") + ".json"); holder = new GameObject("Hunt124 isolated Core fixture"); s.r.fixtureObjects++; g = holder.AddComponent<PortGame>(); g.enabled = false; g.SavePathOverride = path; s.Check(journey ? g.StartJourney() : g.StartAdventure(), "native disposable profile start"); PortState st = g.State; st.screen = "tree"; st.journeyIntroVersion = 2; st.currentClass = ""; st.currentStageLevel = 1; st.maxStageUnlocked = 25; st.playerLevel = 20; st.weaponUpgrades.Clear(); st.weaponUpgrades.Add(new PortLevel("sword", 1)); st.allyUpgrades.Clear(); st.normalUpgrades.Clear(); st.classSkills.Clear(); st.prestigeUpgrades.Clear(); st.towerUpgrades.Clear(); if (choices) st.prestigeUpgrades.Add(new PortLevel("combatChoices", 1)); foreach (string skill in new[] { "shockwave", "focusShot", "meteor", "healSkill", "freezeSkill", "echoGuard", "invincible" }) { Set(st.skillLevels, skill, 1); Set(st.unlockedSkills, skill, 1); } Call(g, "ApplyUpgrades"); Quiet(); s.Check(g.TrySave(), "controlled checkpoint saved"); s.r.fixtureProfiles.Add(path);
            }
            /// <summary>
            /// A crit chance of -1 rules out random crits. All proc, damage-over-time, armor and
            /// spawn values are zeroed, so HP changes only through the test's own calls.
            /// </summary>
            public void Quiet() { PortState st = g.State; st.critChance = -1; st.critMultiplier = 2; st.crushingBlowChance = 0; st.chainDamageChance = 0; st.chainCount = 0; st.cleaveTargets = 0; st.spellEchoChance = 0; st.explosionChance = 0; st.pierceChance = 0; st.burnDamage = 0; st.poisonDamage = 0; st.damageReduction = 0; st.flatDamageReduction = 0; st.battleArmor = 0; st.activeCombatBuff = ""; st.toolDamage = 20; st.zombieSpawnRate = st.soldierSpawnRate = st.tankSpawnRate = st.chaserSpawnRate = 0; }
            /// <summary>
            /// `Quiet` runs after `StartCombat` so it overrides whatever values the start applied.
            /// Orbitals, allies and towers are cleared so they deal no damage of their own.
            /// </summary>
            public void Begin() { session.Check(g.StartCombat() && g.State.inCombat, "native manual Begin"); Quiet(); g.State.orbitals.Clear(); g.State.allies.Clear(); g.State.towers.Clear(); }
            /// <summary>
            /// Places a motionless enemy `offset` units to the player's right, at the same height.
            /// An offset of 0 puts it on the player for contact tests.
            /// </summary>
            public PortEnemy Enemy(float hp = 100, float offset = 150, bool boss = false) { PortEnemy e = new PortEnemy { id = Guid.NewGuid().ToString("N"), type = "chaser", health = hp, maxHealth = hp, x = g.State.player.x + offset, y = g.State.player.y, targetX = g.State.player.x + offset, targetY = g.State.player.y, radius = 10, speed = 0, isBoss = boss, name = "Controlled124", auraRadius = 0 }; g.State.enemies.Add(e); return e; }
            /// <summary>
            /// Writes a legacy Journey save beside the profile with 20 unique receipts matching its
            /// 20 victories. It then attaches a `PortLegacyJourney` and loads that file.
            /// </summary>
            public void Chronicle(string mode = "standard") { PortLegacyJourneySave save = new PortLegacyJourneySave { clearedStageMask = 1048575, victories = 20, selectedMode = mode }; for (int i = 0; i < 20; i++) save.victoryReceipts.Add(Guid.NewGuid().ToString("N")); File.WriteAllText(path + ".chronicle.json", JsonUtility.ToJson(save)); legacy = new PortLegacyJourney(g, null); g.LegacyJourney = legacy; legacy.Load(); }
            /// <summary>
            /// `DestroyImmediate` removes the object at once, and Unity's overloaded `==` then
            /// reports the destroyed object as null. The destroyed counter therefore goes up only
            /// when destruction really happened.
            /// </summary>
            public void Dispose() { if (legacy != null) legacy.Dispose(); UnityEngine.Object.DestroyImmediate(holder); if (holder == null) session.r.fixtureObjectsDestroyed++; }
        }
    }
}
