/*
 * Runs a self-test of PortGame.SelectClass against synthetic, harness-owned games and profile
 * files, and writes every observation into a JSON evidence report. Run first checks the
 * ApplyFields inventory, then runs ten cases through RunCase: four denials where the primary
 * profile is held open so the native save is refused, three healthy selections, two
 * invalid/locked-ID guard cases and one Focus guard case. Each case gets its own Fixture, is
 * seeded by Prepare, snapshots RAM, references, scalars and disk bytes, calls SelectClass, then
 * turns the results into Check assertions. The finally block in Run writes
 * class-selection159-proof.json even when a case or the aggregate throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
# pragma warning disable 0649 // Evidence DTOs are JSON-populated.
    // Phase1 is an isolated source-RED contract for native rollback,
    // exact disk preservation and classes guards; it never claims executed
    // RED, natural progression or a historical cause.
    public static class PortClassSelection159SelfTest
    {
        /// <summary>
        /// Lets Invoke reach non-public instance methods such as Load and ApplyUpgrades by name.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// PortState field names read and written by reflection in Prepare, Scalars and
        /// ScalarSnapshot. Run stops before any case if a name is missing on PortState, or if a
        /// caller-supplied inventory differs after ordinal sorting. Prepare gives float fields
        /// 200.125 plus the index and int fields 20 plus the index, and skips other types such as
        /// the string elementalChoice.
        /// </summary>
        public static readonly string[] ApplyFields = new[] { "maxHealth", "currentHealth",
            "clickDamage", "toolDamage", "attackSpeed", "projectileSpeed", "coinMultiplier",
            "xpMultiplier", "critChance", "critMultiplier", "shinyChance", "zombieShinyChance",
            "soldierShinyChance", "tankShinyChance", "chaserShinyChance", "zombieSpawnRate",
            "soldierSpawnRate", "tankSpawnRate", "chaserSpawnRate", "pierceChance", "chainDamageChance",
            "explosionChance", "damageReduction", "flatDamageReduction", "battleArmor", "crushingBlowChance",
            "spellEchoChance", "poisonDamage", "burnDamage", "slowAmount", "maxMovementClicks",
            "cleaveTargets", "chainCount", "elementalChoice" };

        [Serializable] public sealed class Scalar { public string name, value; }
        [Serializable] public sealed class Disk { public string path, archive, sha256, error; public bool exists; public int bytes; }
        [Serializable] public sealed class Phase { public string name, ram, activeRam, activeProfile; public List<Disk> files = new List<Disk>(); }
        /// <summary>
        /// One entry per Notice event, holding the operation label current at that moment and two
        /// JSON views: the pre-call State when Denied supplied it, and the live State.
        /// </summary>
        [Serializable] public sealed class Notice { public string text, operation, originalRam, activeRam, error, timing = "Synchronous native Notice, before SelectClass returns; tentative RAM is not the rollback oracle."; }
        /// <summary>
        /// Per-case evidence; Denied and Healthy fill the bool flags and then feed them into Check,
        /// while RunCase sets passed from failures, error and objectsDestroyed.
        /// </summary>
        [Serializable] public sealed class Case
        {
            public string name, kind, id, profile, beforeRam, afterReturnRam, successRam, reloadRam, foreignProfile, foreignBeforeRam, foreignAfterRam;
            public int assertions, selectCalls, retryCalls, saveFailures;
            public bool passed, originalDebugFixture, deniedReturnedFalse, ramEqual, scalarsEqual, referencesEqual, stateBindingPreserved, primaryEqual, backupEqual, tempPresent, oldBugObserved;
            public bool retrySkippedBecauseDeniedContractFailed, retryCommitted, reloadMatched, normalCommitted, formulaMatched, foreignPreserved, objectsDestroyed;
            public string error = "";
            public List<string> failures = new List<string>(), referenceFields = new List<string>();
            public List<Scalar> beforeScalars = new List<Scalar>(), afterScalars = new List<Scalar>();
            public List<Notice> notices = new List<Notice>();
            public List<Phase> phases = new List<Phase>();
        }
        [Serializable] public sealed class Report
        {
            /// <summary>
            /// fixtureObjects counts every GameObject created and fixtureObjectsDestroyed counts
            /// each one confirmed gone; Run compares the two for allObjectsDestroyed.
            /// </summary>
            public int passedCases, failedCases, assertions, oldBugCases, fixtureObjects, fixtureObjectsDestroyed;
            public bool completed, allObjectsDestroyed, sourceInventoryChecked, applyFieldCoverageMatched;
            public string directory, utc, finishedUtc, coreSha256, combatSha256;
            public int version = 159;
            public string error = "", policy = "Phase1 source-RED contract, not a production fix or an executed-RED claim. Three Original.StartAdventure DEBUG denial families cover absent, existing/duplicate and three-list-alias rows; one own Notice-rebind case protects a foreign own State/path. Primary FileShare.Read allows reads and denies native Replace; inspect exact captured original RAM/references/all inventoried ApplyUpgrades fields and P/B AFTER API return, archive original temp without cleanup. Never retry or reset a broken RED denial. A future passing denial gets exactly one explicit retry/private Load; independent healthy families preserve normal warrior/mage/ranger rules. Invalid/fresh-Journey/pending and running native Focus guards are isolated controlled rights fixtures. No natural progression, UI callback, recovery/CAS/future-sidecar or historical1175 cause claim.";
            public List<string> declaredApplyFields = new List<string>(), observedApplyFields = new List<string>();
            public List<Case> cases = new List<Case>();
        }
        /// <summary>
        /// Owns one GameObject and PortGame per case and points its saves at a fresh GUID-named
        /// profile inside the case folder, so no two cases share disk files.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            public readonly GameObject holder;
            public readonly PortGame game;
            public readonly string profile;
            private readonly Report report;
            private readonly Case test;
            public PortLegacyJourney legacy;
            public PortState originalForNotice;
            public Action<string> onNotice;
            private string operation = "fixture start";
            public Fixture(Report report, Case test, bool journey = false)
            {
                this.report = report; this.test = test;
                // The folder is named after the case, so a case name used twice shares a folder,
                // but the GUID profile and CreateNew archives still never overwrite each other.
                string path = Path.Combine(report.directory, test.name); Directory.CreateDirectory(path);
                profile = Path.Combine(path, Guid.NewGuid().ToString("N") + ".profile.json");
                test.profile = profile;
                holder = new GameObject("Own class159 " + test.name); report.fixtureObjects++;
                try
                {
                    // The component is disabled so Unity does not drive its per-frame methods
                    // during the test, and Notice is hooked before the start call so start-up
                    // notices are recorded too.
                    game = holder.AddComponent<PortGame>(); game.enabled = false;
                    game.SavePathOverride = profile; game.Notice += Observe;
                    // Journey fixtures start through StartJourney and all others through
                    // StartAdventure; either returning false aborts the fixture.
                    if (!(journey ? game.StartJourney() : game.StartAdventure()))
                        throw new InvalidOperationException("Native own fixture start failed.");
                    test.originalDebugFixture = !journey;
                }
                catch
                {
                    if (game != null) game.Notice -= Observe;
                    UnityEngine.Object.DestroyImmediate(holder);
                    test.objectsDestroyed = holder == null; if (test.objectsDestroyed) report.fixtureObjectsDestroyed++;
                    throw;
                }
            }
            /// <summary>
            /// Records each Notice and counts those starting with "Save failed: ". Denied expects
            /// exactly one, while Healthy and Guard expect no new ones. Exceptions are caught here
            /// so they are stored on the case instead of propagating back into the native
            /// SelectClass.
            /// </summary>
            private void Observe(string message)
            {
                try
                {
                    test.notices.Add(new Notice { text = message, operation = operation,
                        originalRam = JsonUtility.ToJson(originalForNotice ?? game.State), activeRam = JsonUtility.ToJson(game.State) });
                    if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) test.saveFailures++;
                    // Runs after the Notice is recorded, so a rebind handler cannot change what
                    // was already captured for that message.
                    if (onNotice != null) onNotice(message);
                }
                catch (Exception ex) { test.error += "Notice observer: " + ex; test.notices.Add(new Notice { error = ex.ToString() }); }
            }
            /// <summary>
            /// The label is set before SelectClass runs so that any Notice raised during the call
            /// is tagged with this operation.
            /// </summary>
            public bool Select(string id, string op) { operation = op; test.selectCalls++; return game.SelectClass(id); }
            /// <summary>
            /// Archives one phase: RAM JSON plus the primary, .bak and .tmp profile files. The
            /// prefix is the 1-based phase count, so a third snapshot named "x" writes
            /// "03-x-ram.json", "03-x-primary.bin" and "03-x.bak.bin".
            /// </summary>
            public void Snap(string name, PortState original = null)
            {
                // ram shows the supplied original object when given, so a denial can record the
                // pre-call object while activeRam records whatever State is bound now.
                Phase phase = new Phase { name = name, ram = JsonUtility.ToJson(original ?? game.State),
                    activeRam = JsonUtility.ToJson(game.State), activeProfile = game.ProfileSavePath };
                test.phases.Add(phase);
                string prefix = test.phases.Count.ToString("D2") + "-" + name;
                string ramPath = Path.Combine(Path.GetDirectoryName(profile), prefix + "-ram.json");
                WriteNew(ramPath, Encoding.UTF8.GetBytes(phase.ram));
                foreach (string suffix in new[] { "", ".bak", ".tmp" })
                {
                    Disk file = new Disk { path = profile + suffix, exists = File.Exists(profile + suffix) };
                    phase.files.Add(file);
                    if (file.exists)
                    {
                        // A read or archive failure is stored on that Disk entry instead of
                        // aborting the case. While Denied holds the primary with FileShare.Read,
                        // reads still succeed.
                        try
                        {
                            byte[] bytes = File.ReadAllBytes(file.path);
                            file.bytes = bytes.Length; file.sha256 = Hash(bytes);
                            file.archive = prefix + (suffix == "" ? "-primary" : suffix) + ".bin";
                            WriteNew(Path.Combine(Path.GetDirectoryName(profile), file.archive), bytes);
                        }
                        catch (Exception ex) { file.error = ex.ToString(); }
                    }
                }
            }
            /// <summary>
            /// The finally ensures the holder is destroyed even if unhooking or legacy disposal
            /// throws. The null test relies on Unity's overloaded == reporting destroyed objects as
            /// null.
            /// </summary>
            public void Dispose() { try { game.Notice -= Observe; if (legacy != null) legacy.Dispose(); } finally { UnityEngine.Object.DestroyImmediate(holder); test.objectsDestroyed = holder == null; if (test.objectsDestroyed) report.fixtureObjectsDestroyed++; } }
        }
        /// <summary>
        /// Captures identity, not content: the State instance, every public reference-type
        /// non-string field sorted by name, and the element references of each IList field.
        /// </summary>
        private sealed class References
        {
            private readonly PortState state;
            private readonly FieldInfo[] fields;
            private readonly object[] values;
            private readonly object[][] rows;
            public References(PortState state, List<string> names = null)
            {
                this.state = state;
                fields = typeof(PortState).GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(f => !f.FieldType.IsValueType && f.FieldType != typeof(string)).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
                values = fields.Select(f => f.GetValue(state)).ToArray();
                rows = values.Select(v => { IList list = v as IList; return list == null ? null : list.Cast<object>().ToArray(); }).ToArray();
                // Field names go into the caller's list so the report shows which references were
                // compared.
                if (names != null) names.AddRange(fields.Select(f => f.Name));
            }
            /// <summary>
            /// Passes only if the same State object holds the same field objects with the same
            /// elements in the same order. With allowAppends, a list captured as [a,b] still
            /// matches [a,b,c], but [b,a] fails either way.
            /// </summary>
            public bool Matches(PortState current, bool allowAppends = false)
            {
                if (!ReferenceEquals(current, state)) return false;
                for (int i = 0; i < fields.Length; i++)
                {
                    object value = fields[i].GetValue(current);
                    if (!ReferenceEquals(value, values[i])) return false;
                    if (rows[i] == null) continue;
                    IList now = value as IList;
                    if (now == null || (allowAppends ? now.Count < rows[i].Length : now.Count != rows[i].Length)) return false;
                    for (int j = 0; j < rows[i].Length; j++) if (!ReferenceEquals(rows[i][j], now[j])) return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Holds the boxed values of every ApplyFields field. Matches compares them with
        /// object.Equals, so floats and ints compare by value and type.
        /// </summary>
        private sealed class ScalarSnapshot
        {
            private readonly object[] values;
            private readonly FieldInfo[] fields = ApplyFields.Select(n => typeof(PortState).GetField(n)).ToArray();
            public ScalarSnapshot(PortState state)
            {
                // Throws here so a renamed field cannot silently drop out of the comparison.
                if (fields.Any(f => f == null)) throw new InvalidOperationException("Inventoried ApplyUpgrades field missing.");
                values = fields.Select(f => f.GetValue(state)).ToArray();
            }
            public bool Matches(PortState state) { return fields.Select((f, i) => Equals(f.GetValue(state), values[i])).All(v => v); }
        }
        // Mutates only still-synthetic games owned by this assembly and
        // harness-private RAM/temp/bak/provisional SaveFile paths. It never
        // changes production policy, elevates debug, sends input, or
        // inspects UI return values.
        public static void Run(string ownTestDirectory, string[] observedApplyFields = null, string coreSha256 = "", string combatSha256 = "")
        {
            if (string.IsNullOrWhiteSpace(ownTestDirectory)) throw new ArgumentException("Explicit owned test directory required.");
            string root = Path.GetFullPath(ownTestDirectory); Directory.CreateDirectory(root);
            string directory = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
            // sourceInventoryChecked is true only when the caller passes an inventory. Without
            // one, observed defaults to ApplyFields and the sorted comparison is equal by
            // construction.
            Report report = new Report { directory = directory, utc = DateTime.UtcNow.ToString("O"),
                coreSha256 = coreSha256, combatSha256 = combatSha256, sourceInventoryChecked = observedApplyFields != null,
                declaredApplyFields = ApplyFields.OrderBy(n => n, StringComparer.Ordinal).ToList(),
                observedApplyFields = (observedApplyFields ?? ApplyFields).OrderBy(n => n, StringComparer.Ordinal).ToList() };
            try
            {
                report.applyFieldCoverageMatched = report.declaredApplyFields.SequenceEqual(report.observedApplyFields)
                    && ApplyFields.All(n => typeof(PortState).GetField(n) != null);
                if (!report.applyFieldCoverageMatched) throw new InvalidOperationException("Actual ApplyUpgrades write-target inventory differs from snapshot fields.");
                string[] classes = new[] { "warrior", "mage", "ranger" };
                // Each denial uses a different Prepare shape: warrior variant 0 with no class
                // rows, mage variant 1 with a level-0 first gate row, and ranger variant 2 with
                // three aliased lists.
                for (int i = 0; i < classes.Length; i++) Denied(report, classes[i], i, false);
                // The only rebind case reuses the mage layout, so it differs from denied-mage only
                // by its Notice handler.
                Denied(report, "mage", 1, true);
                for (int i = 0; i < classes.Length; i++) Healthy(report, classes[i], i);

                // All four IDs are refused on one fixture, so a stray save or Notice from any of
                // them shows up in later Guard checks.
                RunCase(report, "invalid-ids", "native-guards", "", (f, c) => {
                    foreach (string id in new string[] { null, "", "Warrior", "unknown159" }) Guard(f, c, id, "invalid ID");
                    f.Snap("invalid-ids");
                });
                RunCase(report, "fresh-Journey-locked", "native-guards", "", (f, c) => {
                    foreach (string id in classes) Guard(f, c, id, "fresh Journey classes locked");
                    f.Snap("fresh-journey-locked");
                }, true);
                FocusGuards(report);
                // Computed here for the completed test, and computed again in finally so the
                // report is accurate on exception paths too.
                report.passedCases = report.cases.Count(c => c.passed); report.failedCases = report.cases.Count - report.passedCases;
                report.allObjectsDestroyed = report.fixtureObjects == report.fixtureObjectsDestroyed && report.cases.All(c => c.objectsDestroyed);
                // completed requires exactly ten cases, so adding or removing a case needs this
                // count changed as well.
                report.completed = report.cases.Count == 10 && report.failedCases == 0 && report.allObjectsDestroyed && report.applyFieldCoverageMatched;
                if (!report.completed) throw new InvalidOperationException("PORT_CLASS_SELECTION159_FAILED: aggregate " + report.failedCases + " of " + report.cases.Count + " cases failed; inspect exact per-case archives.");
            }
            catch (Exception ex) { report.error = ex.ToString(); throw; }
            finally
            {
                report.passedCases = report.cases.Count(c => c.passed); report.failedCases = report.cases.Count - report.passedCases;
                report.assertions = report.cases.Sum(c => c.assertions); report.oldBugCases = report.cases.Count(c => c.oldBugObserved);
                report.allObjectsDestroyed = report.fixtureObjects == report.fixtureObjectsDestroyed && report.cases.All(c => c.objectsDestroyed); report.finishedUtc = DateTime.UtcNow.ToString("O");
                // CreateNew means a rerun into the same GUID folder would throw, but each Run call
                // makes a new folder.
                WriteNew(Path.Combine(directory, "class-selection159-proof.json"), Encoding.UTF8.GetBytes(JsonUtility.ToJson(report, true)));
                Debug.Log("PORT_CLASS_SELECTION159_RESULT: completed=" + report.completed + " oldBugCases=" + report.oldBugCases + " objectsDestroyed=" + report.allObjectsDestroyed + " report=" + directory);
            }
            // Reached only when no exception was thrown.
            Debug.Log("PORT_CLASS_SELECTION159_OK: isolated native class transaction/real IO refusal/exact rollback/retry/reload/guards; no natural progression claim.");
        }

        /// <summary>
        /// Returns uppercase hex with the dashes removed.
        /// </summary>
        private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        /// <summary>
        /// FileMode.CreateNew throws if the file exists, so no archive is ever overwritten.
        /// </summary>
        private static void WriteNew(string path, byte[] bytes) { using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) stream.Write(bytes, 0, bytes.Length); }
        private static byte[] Bytes(string path) { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
        /// <summary>
        /// Two absent files count as equal; absent versus present does not.
        /// </summary>
        private static bool Same(byte[] left, byte[] right) { return left == null ? right == null : right != null && left.SequenceEqual(right); }
        /// <summary>
        /// Calls a parameterless non-public PortGame method by name and returns its boxed result.
        /// </summary>
        private static object Invoke(PortGame game, string name) { return typeof(PortGame).GetMethod(name, Private).Invoke(game, null); }
        /// <summary>
        /// Any ID other than warrior or mage maps to hunterBow.
        /// </summary>
        private static string Weapon(string id) { return id == "warrior" ? "battleAxe" : id == "mage" ? "arcaneStaff" : "hunterBow"; }
        /// <summary>
        /// Invariant-culture strings keep the report values independent of the machine locale.
        /// </summary>
        private static List<Scalar> Scalars(PortState state)
        {
            return ApplyFields.Select(n => new Scalar { name = n, value = Convert.ToString(typeof(PortState).GetField(n).GetValue(state), CultureInfo.InvariantCulture) }).ToList();
        }
        /// <summary>
        /// Updates the first row with that id, or appends a new row when none exists.
        /// </summary>
        private static void Set(List<PortLevel> list, string id, int level) { PortLevel row = list.FirstOrDefault(r => r.id == id); if (row == null) list.Add(new PortLevel(id, level)); else row.level = level; }
        /// <summary>
        /// Each call counts as one assertion; a false value records the reason, which later makes
        /// RunCase mark the case failed.
        /// </summary>
        private static void Check(Case test, bool value, string reason) { test.assertions++; if (!value) test.failures.Add(reason); }

        /// <summary>
        /// Seeds a pending class choice with fixed rows and distinctive scalars, then saves, so the
        /// primary file exists as a baseline for the disk checks.
        /// </summary>
        private static void Prepare(PortGame game, string id, int variant)
        {
            PortState state = game.State;
            state.currentClass = "PENDING_CLASS_SELECTION"; state.elementalChoice = "ice";
            state.normalUpgrades.Clear();
            foreach (string row in new[] { "maxHealth1", "attackSpeed", "projectileSpeed", "damageBoost1", "movementClicks1", "coinMultiplier", "xpBoost1", "critChance", "critDamage1" }) state.normalUpgrades.Add(new PortLevel(row, 1));
            state.weaponUpgrades.Clear(); state.classSkills.Clear(); state.unlockedSkills.Clear();
            // Variant 2 binds all three fields to one list, so every later Add shows up in
            // weaponUpgrades, classSkills and unlockedSkills alike. Here that list ends with ten
            // rows.
            if (variant == 2) { var empty = new List<PortLevel>(); state.weaponUpgrades = state.classSkills = state.unlockedSkills = empty; }
            // ApplyUpgrades intentionally bypasses the level-7/8 gates and
            // explicit setter. Seed held rows of all three owned classes so a
            // failed first choice proves the exact complete original snapshot.
            state.weaponUpgrades.Add(new PortLevel("sword", 1));
            state.classSkills.Add(new PortLevel("sentinelClass159", 7));
            state.unlockedSkills.Add(new PortLevel("sentinelUnlock159", 8));
            state.weaponUpgrades.Add(new PortLevel("sentinelWeapon159", 9));
            if (variant > 0)
            {
                // Class rows are added twice with different levels (0 or 2, then 7), so duplicates
                // exist. Formula later checks the gate through game.Level and checks the first
                // freezeSkill row.
                state.classSkills.Add(new PortLevel(id + "Gate", variant == 1 ? 0 : 2));
                state.unlockedSkills.Add(new PortLevel("freezeSkill", 3));
                state.weaponUpgrades.Add(new PortLevel(Weapon(id), 4));
                state.classSkills.Add(new PortLevel(id + "Gate", 7));
                state.unlockedSkills.Add(new PortLevel("freezeSkill", 8));
                state.weaponUpgrades.Add(new PortLevel(Weapon(id), 9));
            }
            // Appended rather than cleared, so any existing receipts stay in place.
            state.claimedExcavations.Add("own159-existing-receipt");
            state.buffChoiceIds = new[] { "own159-choice-A", "own159-choice-B" };
            // n follows the position in ApplyFields, including skipped non-numeric fields. For
            // example, clickDamage at index 2 becomes 202.125 if it is a float or 22 if it is an
            // int.
            int n = 0;
            foreach (string name in ApplyFields)
            {
                FieldInfo field = typeof(PortState).GetField(name);
                if (field.FieldType == typeof(float)) field.SetValue(state, 200.125f + n);
                else if (field.FieldType == typeof(int)) field.SetValue(state, 20 + n);
                n++;
            }
            // ApplyUpgrades intentionally resets maxHealth to a class base, so
            // sentinels cover every other writable scalar. HP has direct values.
            state.maxHealth = 333; state.currentHealth = 426; state.battleArmor = 17.5f;
            state.elementalChoice = "ice";
            // The checkpoint writes the seeded state through the native save, so the denial
            // compares against real on-disk bytes.
            if (!game.TrySave()) throw new InvalidOperationException("Owned non-derived scalar/list fixture checkpoint failed.");
        }

        /// <summary>
        /// Expected state after a successful selection. For warrior, health is 200, speed .77, crit
        /// .1 and damage 40, so toolDamage is (20+40)*1.1=66; mage gives 49.5 and ranger 44.
        /// elementalChoice must be empty, and the gate, first freezeSkill row and class weapon must
        /// all be level 1.
        /// </summary>
        private static bool Formula(PortGame game, string id)
        {
            PortState state = game.State;
            float health = id == "warrior" ? 200 : 150, speed = id == "warrior" ? .77f : id == "mage" ? 1.32f : 1.95f;
            float crit = id == "mage" ? .15f : id == "ranger" ? .25f : .1f, damage = id == "warrior" ? 40 : id == "mage" ? 25 : 20;
            // First throws if no freezeSkill row exists; RunCase then records that exception as
            // the case error.
            return state.currentClass == id && state.elementalChoice == "" && game.Level(id + "Gate") == 1
                && state.unlockedSkills.First(r => r.id == "freezeSkill").level == 1 && game.Level(Weapon(id)) == 1
                && Near(state.maxHealth, health) && Near(state.currentHealth, health) && state.battleArmor == 0
                && state.maxMovementClicks == 7 && Near(state.clickDamage, 11) && Near(state.toolDamage, (20 + damage) * 1.1f)
                && Near(state.attackSpeed, speed) && Near(state.projectileSpeed, 1.2f) && Near(state.coinMultiplier, 1.25f)
                && Near(state.xpMultiplier, id == "mage" ? 1.45f : 1.25f) && Near(state.critChance, crit) && Near(state.critMultiplier, id == "ranger" ? 3 : 2.5f)
                && Near(state.damageReduction, id == "warrior" ? .1f : 0);
        }
        /// <summary>
        /// Absolute tolerance of 0.0001 absorbs float rounding in the derived values.
        /// </summary>
        private static bool Near(float actual, float expected) { return Mathf.Abs(actual - expected) < .0001f; }

        /// <summary>
        /// The case is added before the fixture is built, so a constructor failure still appears in
        /// the report. It passes only with no failures, no error and confirmed destruction.
        /// </summary>
        private static void RunCase(Report report, string name, string kind, string id, Action<Fixture, Case> body, bool journey = false)
        {
            Case test = new Case { name = name, kind = kind, id = id }; report.cases.Add(test);
            Fixture f = null;
            try { f = new Fixture(report, test, journey); body(f, test); test.passed = test.failures.Count == 0 && string.IsNullOrEmpty(test.error); }
            catch (Exception ex) { test.error += ex.ToString(); test.passed = false; }
            finally { if (f != null) { try { f.Dispose(); } catch (Exception ex) { test.error += "Dispose: " + ex; test.passed = false; } } if (!test.objectsDestroyed) test.passed = false; }
        }
        /// <summary>
        /// Opens the primary profile so the native save is refused, then checks that RAM,
        /// references, scalars, State binding and disk bytes all match the pre-call snapshot. If
        /// they do and this is not a rebind case, one retry and a private Load follow.
        /// </summary>
        private static void Denied(Report report, string id, int variant, bool rebind)
        {
            RunCase(report, (rebind ? "notice-rebind-" : "denied-") + id, "actual-replace-refusal", id, (f, c) =>
            {
                PortGame game = f.game; Prepare(game, id, variant); PortState original = game.State;
                References before = new References(original, c.referenceFields); ScalarSnapshot beforeScalar = new ScalarSnapshot(original);
                f.originalForNotice = original; c.beforeRam = JsonUtility.ToJson(original); c.beforeScalars = Scalars(original);
                // Bytes are captured before the hold, so the equality checks compare against the
                // checkpoint that Prepare wrote.
                byte[] primary = Bytes(f.profile); byte[] backup = Bytes(f.profile + ".bak");
                // The foreign state and path stay unbound unless the rebind handler switches to
                // them; either way, no file may appear at the foreign path.
                PortState foreign = new PortState { heroName = "Own159 foreign slot", screen = "welcome" };
                c.foreignProfile = Path.Combine(Path.GetDirectoryName(f.profile), Guid.NewGuid().ToString("N") + ".foreign.profile.json");
                c.foreignBeforeRam = JsonUtility.ToJson(foreign);
                // On the save-failure Notice, the handler swaps State and save path mid-call, so
                // stateBindingPreserved expects the foreign binding in this case.
                if (rebind) f.onNotice = text => { if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) { game.State = foreign; game.SavePathOverride = c.foreignProfile; } };
                f.Snap("before-denial", original);
                // FileShare.Read lets Bytes and Snap keep reading while writes and replacement of
                // the primary fail. The handle closes at the end of this block, before any retry.
                using (new FileStream(f.profile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    bool first = f.Select(id, "held-Primary SelectClass"); c.deniedReturnedFalse = !first;
                    // Serialized from the original object rather than game.State, so a rebind
                    // cannot hide changes made to the original.
                    c.afterReturnRam = JsonUtility.ToJson(original); c.afterScalars = Scalars(original);
                    c.ramEqual = c.beforeRam == c.afterReturnRam; c.scalarsEqual = beforeScalar.Matches(original);
                    c.referencesEqual = before.Matches(original); c.primaryEqual = Same(primary, Bytes(f.profile)); c.backupEqual = Same(backup, Bytes(f.profile + ".bak"));
                    c.tempPresent = File.Exists(f.profile + ".tmp"); c.stateBindingPreserved = rebind ? ReferenceEquals(game.State, foreign) && game.SavePathOverride == c.foreignProfile : ReferenceEquals(game.State, original) && game.SavePathOverride == f.profile;
                    c.foreignAfterRam = JsonUtility.ToJson(foreign);
                    c.foreignPreserved = c.foreignBeforeRam == c.foreignAfterRam && !File.Exists(c.foreignProfile) && !File.Exists(c.foreignProfile + ".bak") && !File.Exists(c.foreignProfile + ".tmp");
                    // A stale debug contract may already have advanced RAM; all
                    // scalars/references/State binding/disk still prove rollback.
                    c.oldBugObserved = first && !c.ramEqual && c.primaryEqual && c.backupEqual && c.saveFailures == 1;
                    f.Snap("denied-after-api-return", original);
                }
                Check(c, c.deniedReturnedFalse, "native false AFTER actual IO refusal");
                Check(c, c.ramEqual && c.scalarsEqual, "exact original RAM and inventoried ApplyUpgrades scalars, including HP/armor");
                Check(c, c.referencesEqual && c.stateBindingPreserved, "original State/containers/row refs/order and active context preserved");
                Check(c, c.primaryEqual && c.backupEqual, "Primary and Backup exact bytes");
                Check(c, c.foreignPreserved, "foreign own State/profile untouched");
                Check(c, c.saveFailures == 1, "exactly one actual Save failed Notice");
                Check(c, c.tempPresent, "actual attempted original temp retained as evidence");
                // A stale Phase2-style denial remains a contract failure; never
                // reset or retry that polluted RAM/path so the GREEN rerun can
                // distinguish the broken contract from the old cause.
                if (!(c.deniedReturnedFalse && c.ramEqual && c.scalarsEqual && c.referencesEqual && c.stateBindingPreserved && c.primaryEqual && c.backupEqual && c.foreignPreserved && c.saveFailures == 1)) { c.retrySkippedBecauseDeniedContractFailed = true; return; }
                if (rebind) return;
                c.retryCalls++;
                // The retry must pass Formula, match the reparsed primary, and leave a .bak equal
                // to the pre-denial primary bytes.
                c.retryCommitted = f.Select(id, "one explicit retry") && Formula(game, id)
                    && JsonUtility.ToJson(game.State) == JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(f.profile))) && Same(primary, Bytes(f.profile + ".bak"));
                c.successRam = JsonUtility.ToJson(game.State); byte[] successPrimary = Bytes(f.profile), successBackup = Bytes(f.profile + ".bak");
                // Load is invoked privately; reloadMatched also requires that loading leaves both
                // files byte-for-byte unchanged.
                c.reloadMatched = (bool)Invoke(game, "Load") && (c.reloadRam = JsonUtility.ToJson(game.State)) == c.successRam && Same(successPrimary, Bytes(f.profile)) && Same(successBackup, Bytes(f.profile + ".bak"));
                f.Snap("one-retry-native-private-load");
                Check(c, c.retryCalls == 1 && c.retryCommitted && c.reloadMatched, "one explicit retry and exact private Load; no debug regrant");
            });
        }
        /// <summary>
        /// One selection without a file hold. References are compared with allowAppends, so
        /// existing containers and rows must keep their identity while added rows are tolerated.
        /// </summary>
        private static void Healthy(Report report, string id, int variant)
        {
            RunCase(report, "normal-" + id, "normal-native-success", id, (f, c) =>
            {
                Prepare(f.game, id, variant); PortState original = f.game.State; References before = new References(original, c.referenceFields); byte[] primary = Bytes(f.profile);
                c.beforeRam = JsonUtility.ToJson(original); c.beforeScalars = Scalars(original); f.Snap("before-normal");
                c.normalCommitted = f.Select(id, "normal SelectClass") && JsonUtility.ToJson(f.game.State) == JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(f.profile))) && Same(primary, Bytes(f.profile + ".bak"));
                c.formulaMatched = Formula(f.game, id); c.referencesEqual = before.Matches(f.game.State, true); c.successRam = JsonUtility.ToJson(f.game.State); c.afterScalars = Scalars(f.game.State);
                byte[] successPrimary = Bytes(f.profile), successBackup = Bytes(f.profile + ".bak");
                c.reloadMatched = (bool)Invoke(f.game, "Load") && (c.reloadRam = JsonUtility.ToJson(f.game.State)) == c.successRam && Same(successPrimary, Bytes(f.profile)) && Same(successBackup, Bytes(f.profile + ".bak"));
                f.Snap("normal-native-private-load");
                Check(c, c.normalCommitted && c.formulaMatched, "normal existing class gate/freeze/class weapon and class-specific values");
                Check(c, c.referencesEqual, "normal in-place State/list/old-row identity");
                Check(c, c.reloadMatched && c.saveFailures == 0, "normal disk and private native reload");
            });
        }
        /// <summary>
        /// Expects a refusal with the same State object, identical JSON and references, unchanged
        /// primary and backup bytes, and no new save-failure Notice.
        /// </summary>
        private static void Guard(Fixture f, Case c, string id, string label)
        {
            PortState before = f.game.State; string ram = JsonUtility.ToJson(before); References refs = new References(before);
            byte[] primary = Bytes(f.profile), backup = Bytes(f.profile + ".bak"); int failures = c.saveFailures;
            bool result = f.Select(id, label);
            Check(c, !result && ReferenceEquals(f.game.State, before) && ram == JsonUtility.ToJson(before) && refs.Matches(before) && Same(primary, Bytes(f.profile)) && Same(backup, Bytes(f.profile + ".bak")) && failures == c.saveFailures, "unchanged guard refusal " + label);
        }
        /// <summary>
        /// A journey fixture is given level 20 and Stage 5 progress, plus a chronicle sidecar with
        /// five victories and five random receipts. Class selection is then refused once with Focus
        /// pending and once with Focus running.
        /// </summary>
        private static void FocusGuards(Report report)
        {
            RunCase(report, "focus-guards", "controlled-Journey-rights", "mage", (f, c) =>
            {
                PortGame game = f.game; PortState state = game.State;
                state.journeyIntroVersion = 2; state.playerLevel = 20; state.maxStageUnlocked = 5; state.currentStageLevel = 5;
                state.currentClass = "warrior"; Set(state.classSkills, "warriorGate", 1); Set(state.weaponUpgrades, "battleAxe", 1); Set(state.prestigeUpgrades, "combatChoices", 1);
                // ApplyUpgrades derives stats from the seeded rows before the checkpoint save.
                Invoke(game, "ApplyUpgrades");
                if (!game.TrySave()) throw new InvalidOperationException("Focus own prerequisite checkpoint");
                PortLegacyJourneySave legacySave = new PortLegacyJourneySave { clearedStageMask = 31, victories = 5 };
                for (int i = 0; i < 5; i++) legacySave.victoryReceipts.Add(Guid.NewGuid().ToString("N"));
                WriteNew(f.profile + ".chronicle.json", Encoding.UTF8.GetBytes(JsonUtility.ToJson(legacySave)));
                // Stored on the fixture so Dispose also disposes the legacy journey.
                f.legacy = new PortLegacyJourney(game, null); game.LegacyJourney = f.legacy; f.legacy.Load();
                Check(c, game.CanStartFocus112(new[] { "sword" }, null) && game.StartFocusCombat112(new[] { "sword" }, null) && game.PendingFocus112, "native pending Focus from clearly synthetic own Stage5 rights");
                Guard(f, c, "mage", "pending Focus");
                Check(c, game.CancelPendingFocus112(), "native pending cancel");
                // combatChoices is set to 0 and upgrades are reapplied and saved before
                // StartFocusCombat112 is called again, which this case expects to run Focus
                // instead of leaving it pending.
                Set(state.prestigeUpgrades, "combatChoices", 0); Invoke(game, "ApplyUpgrades");
                if (!game.TrySave()) throw new InvalidOperationException("Focus own no-choice checkpoint");
                Check(c, game.StartFocusCombat112(new[] { "sword" }, null) && game.FocusHuntActive112, "native running Focus");
                Guard(f, c, "ranger", "running Focus");
                Check(c, game.ExitCombat(), "native own Focus exit"); f.Snap("focus-guards-native-exit");
            }, true);
        }
    }
# pragma warning restore 0649
}
