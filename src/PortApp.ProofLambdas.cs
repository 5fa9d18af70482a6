/*
 * Small predicates, key selectors and one diagnostic formatter live in ProofLambdas; each takes a
 * single sample, record, file entry, pointer, label or UI element and returns a bool, a key or a
 * string, the shape LINQ filters and selectors expect. Shutdown125Session holds references
 * captured before a passive Welcome check. Its notice, combat and log callbacks raise counters on
 * the shared proof object p. RunWelcomeContract then compares the captured references and state
 * JSON with the live app and folds everything into p.completed. Start170Session follows the same
 * pattern: its callbacks stamp each notice and combat event with frame and elapsed time, and they
 * snapshot fixture state into the active hunt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class ProofLambdas
        {
            /// <summary>
            /// Phase is compared with ordinal string equality, so a differently cased phase never
            /// matches; only window 0 counts as the first warning.
            /// </summary>
            internal bool IsFrost126FirstWarning(PortApp.Frost126Sample v) {
                return v.phase == "Warning" && v.window == 0;
            }

            /// <summary>
            /// Same phase test with window 1; a sample at window 2 or higher is neither the first
            /// nor the second warning.
            /// </summary>
            internal bool IsFrost126SecondWarning(PortApp.Frost126Sample v) {
                return v.phase == "Warning" && v.window == 1;
            }

            /// <summary>
            /// Any window is accepted once the phase is exactly "Spent".
            /// </summary>
            internal bool IsFrost126Spent(PortApp.Frost126Sample v) {
                return v.phase == "Spent";
            }

            /// <summary>
            /// Key selector that returns the record id unchanged; its body is identical to
            /// Frost126InitialRecordId.
            /// </summary>
            internal string Frost126RecordId(PortCreatureRecord row) {
                return row.id;
            }

            internal string Frost126InitialRecordId(PortCreatureRecord row) {
                return row.id;
            }

            /// <summary>
            /// The &amp;&amp; short-circuits, so ProgressionSha256 only runs on a path that exists;
            /// a deleted file counts as changed rather than throwing.
            /// </summary>
            internal bool IsFrost126SourceUnchanged(PortApp.Frost126File f) {
                return File.Exists(f.path) && PortApp.ProgressionSha256(f.path) == f.sha256;
            }

            /// <summary>
            /// Format "N" accepts exactly 32 hex digits with no hyphens or braces, so a hyphenated
            /// GUID string fails; null or empty input returns false.
            /// </summary>
            internal bool IsHunt124ReceiptGuid(string id) {
                Guid parsed;
                return Guid.TryParseExact(id, "N", out parsed);
            }

            /// <summary>
            /// Plain string equality: two identical digests match, and so do two null digests.
            /// </summary>
            internal bool IsHunt124SourceCopied(PortApp.Hunt124File s) {
                return s.copySha256 == s.sha256;
            }

            internal string Hunt124FirstIdentity(string s) {
                return s;
            }

            internal string Hunt124SecondIdentity(string s) {
                return s;
            }

            /// <summary>
            /// The name must match exactly, including the trailing "124" and the casing.
            /// </summary>
            internal bool IsHunt124ReportButton(Button b) {
                return b.name == "Hunt report124";
            }

            /// <summary>
            /// Because &amp;&amp; binds tighter than ||, the last clause reads "(not focusShot and
            /// not meteor and not deathMark) or target". For example, an accepted "meteor" without
            /// a target gives false, while any other accepted id passes whatever its target.
            /// "ActivateApex" is always rejected.
            /// </summary>
            internal bool IsHunt124AcceptedSkill(PortApp.Hunt124Action action) {
                return action.id != "ActivateApex" && action.accepted
                    && (action.id != "focusShot" && action.id != "meteor" && action.id != "deathMark" || action.target);
            }

            internal string Hunt124RecordId(PortCreatureRecord row) {
                return row.id;
            }

            internal string Hunt124InitialRecordId(PortCreatureRecord row) {
                return row.id;
            }

            /// <summary>
            /// Same exact-name test as IsHunt124ReportButton.
            /// </summary>
            internal bool IsHunt124ReportButton2(Button b) {
                return b.name == "Hunt report124";
            }

            /// <summary>
            /// Same existence-then-hash check as the Frost126 variant, applied to a Hunt124 file
            /// entry.
            /// </summary>
            internal bool IsHunt124SourceUnchanged(PortApp.Hunt124File f) {
                return File.Exists(f.path) && PortApp.ProgressionSha256(f.path) == f.sha256;
            }

            /// <summary>
            /// This compares copiedSha256, not copySha256 as the Hunt124 and Post110 checks do.
            /// </summary>
            internal bool IsJournal100SourceCopied(PortApp.Journal100Source s) {
                return s.copiedSha256 == s.sha256;
            }

            /// <summary>
            /// Builds a new record carrying only id, encounters and defeats, so assigning to the
            /// copy's fields later leaves r untouched.
            /// </summary>
            internal PortCreatureRecord CopyCreatureRecord(PortCreatureRecord r) {
                return new PortCreatureRecord {
                    id = r.id,
                    encounters = r.encounters,
                    defeats = r.defeats
                };
            }

            /// <summary>
            /// Exact name match; the Healthy, Protected and Reloaded Bestiary tests all share the
            /// same body.
            /// </summary>
            internal bool IsJournal100HealthyBestiaryButton(Button b) {
                return b.name == "Bestiary";
            }

            internal bool IsJournal100HealthyCloseButton(Button b) {
                return b.name == "Close";
            }

            internal bool IsJournal100ProtectedBestiaryButton(Button b) {
                return b.name == "Bestiary";
            }

            /// <summary>
            /// The Protected, NoBackup and Repaired retry tests are the same exact-name check on
            /// "Journal storage retry".
            /// </summary>
            internal bool IsJournal100ProtectedRetryButton(Button b) {
                return b.name == "Journal storage retry";
            }

            internal bool IsJournal100NoBackupRetryButton(Button b) {
                return b.name == "Journal storage retry";
            }

            internal bool IsJournal100RepairedRetryButton(Button b) {
                return b.name == "Journal storage retry";
            }

            /// <summary>
            /// Exact match only; a "Bestiary filter 10" button does not match.
            /// </summary>
            internal bool IsJournal100FilterOneButton(Button b) {
                return b.name == "Bestiary filter 1";
            }

            internal bool IsJournal100SavedCloseButton(Button b) {
                return b.name == "Close";
            }

            internal bool IsJournal100ReloadedBestiaryButton(Button b) {
                return b.name == "Bestiary";
            }

            internal bool IsJournal100ReloadedCloseButton(Button b) {
                return b.name == "Close";
            }

            /// <summary>
            /// Only upper-case hex is accepted. For example, "3F" passes digit by digit, while "3f"
            /// fails on 'f'.
            /// </summary>
            internal bool IsUpperHexDigit(char c) {
                return c >= '0' && c <= '9' || c >= 'A' && c <= 'F';
            }

            internal string Manual150GuardPath(PortApp.Manual150Guard g) {
                return g.path;
            }

            /// <summary>
            /// Passes the guard's current existence and hash, then its before-state existence, hash
            /// and error, in that order, to Manual153ShouldMatch.
            /// </summary>
            internal bool Manual153GuardShouldMatch(PortApp.Manual150Guard g) {
                return PortApp.Manual153ShouldMatch(g.exists, g.sha256, g.beforeExists, g.beforeSha256, g.beforeError);
            }

            /// <summary>
            /// Tests screen pixel bounds with half a pixel of slack on each edge; on a 1600x900
            /// screen x may run from -0.5 to 1600.5. The z component is not examined.
            /// </summary>
            internal bool IsOnScreen(Vector3 v) {
                return v.x >= -0.5f && v.y >= -0.5f && v.x <= Screen.width + 0.5f && v.y <= Screen.height + 0.5f;
            }

            /// <summary>
            /// Accepts code points U+3000 through U+D7AF inclusive. Characters stored as surrogate
            /// pairs have values from U+D800 upward, so they fall outside and return false.
            /// </summary>
            internal bool IsCjkGlyph(char c) {
                return c >= 0x3000 && c <= 0xD7AF;
            }

            /// <summary>
            /// Ordinal prefix match that includes the trailing space, so "Language option142" alone
            /// does not match.
            /// </summary>
            internal bool IsLanguageOption(Button b) {
                return b.name.StartsWith("Language option142 ", StringComparison.Ordinal);
            }

            /// <summary>
            /// Reads the first Text found on the button or its children, so the button must carry a
            /// Text. A marked option's label starts with "[ " including the space.
            /// </summary>
            internal bool IsMarkedOption(Button b) {
                return b.GetComponentInChildren<Text>().text.StartsWith("[ ", StringComparison.Ordinal);
            }

            /// <summary>
            /// Ordinal prefix test on the node id; "Loot-" with a capital letter does not match.
            /// </summary>
            internal bool IsLootNode(PortTreeNode node) {
                return node.id.StartsWith("loot-", StringComparison.Ordinal);
            }

            internal bool IsBrisatoSpearShot(PortProjectile shot) {
                return shot.special == "brisatoSpear";
            }

            /// <summary>
            /// Both the id and level 1 must hold; "loot-crystal-1" at level 2 fails.
            /// </summary>
            internal bool IsCrystalLoot1Level1(PortLevel x) {
                return x.id == "loot-crystal-1" && x.level == 1;
            }

            /// <summary>
            /// Four coordinate selectors follow, so separate Min and Max calls can read x and y.
            /// </summary>
            internal float TreeNodeXForMin(PortTreeNode n) {
                return n.x;
            }

            internal float TreeNodeXForMax(PortTreeNode n) {
                return n.x;
            }

            internal float TreeNodeYForMin(PortTreeNode n) {
                return n.y;
            }

            internal float TreeNodeYForMax(PortTreeNode n) {
                return n.y;
            }

            /// <summary>
            /// The final clause calls GetComponentInParent twice. That search starts at the text's
            /// own object and then climbs its ancestors. The null check guards the name read
            /// through &amp;&amp; precedence, so a text outside any button falls through to false.
            /// </summary>
            internal bool IsMouse137InspectedText(Text t) {
                return t.name == "Health and movement"
                    || t.name == "Inspected skill"
                    || t.name == "Skill cost"
                    || t.name == "Skill state"
                    || t.name == "Movement path heading137"
                    || t.name == "Movement path explanation137"
                    || t.GetComponentInParent<Button>() != null && t.GetComponentInParent<Button>().name == "Movement path inspect137";
            }

            /// <summary>
            /// Matches a transform by exact name only, so only the row named "Achievement
            /// upgrade_5" is selected.
            /// </summary>
            internal bool IsMouse137UpgradeRow(Transform t) {
                return t.name == "Achievement upgrade_5";
            }

            /// <summary>
            /// Health must be strictly positive, so an enemy at exactly 0 counts as dead.
            /// </summary>
            internal bool IsMouse137LivingEnemy(PortEnemy e) {
                return e.health > 0f;
            }

            /// <summary>
            /// Drops only the frame whose file name is exactly "137-05-earned-seven-capacity.png";
            /// every other frame passes.
            /// </summary>
            internal bool IsNotMouse137CapacityFrame(PortApp.Mouse137Frame f) {
                return f.file != "137-05-earned-seven-capacity.png";
            }

            internal bool IsMouse137StageOneHunt(PortApp.Mouse137Hunt h) {
                return h.stage == 1;
            }

            /// <summary>
            /// IsMouse137ReceiptHunt below has the same body and also selects only "victory"
            /// outcomes.
            /// </summary>
            internal bool IsMouse137VictoryHunt(PortApp.Mouse137Hunt h) {
                return h.outcome == "victory";
            }

            internal bool IsMouse137ReceiptGuid(string x) {
                Guid parsed;
                return Guid.TryParseExact(x, "N", out parsed);
            }

            internal bool IsMouse137ReceiptHunt(PortApp.Mouse137Hunt h) {
                return h.outcome == "victory";
            }

            internal bool IsMouse137MovementPointer(PortApp.Mouse137Pointer m) {
                return m.movement;
            }

            /// <summary>
            /// Exactly one click must be consumed from a positive count. For example, beforeClicks
            /// 3 and afterClicks 2 passes, while 3 and 1 fails. The pointer must also be both
            /// accepted and matched.
            /// </summary>
            internal bool IsMouse137OneClickPointer(PortApp.Mouse137Pointer m) {
                return m.accepted && m.matched && m.beforeClicks > 0 && m.afterClicks == m.beforeClicks - 1;
            }

            /// <summary>
            /// Requires a movement pointer that actually moved; a movement that was planned but
            /// never performed fails.
            /// </summary>
            internal bool IsMouse137MovedPointer(PortApp.Mouse137Pointer m) {
                return m.movement && m.actualMove;
            }

            /// <summary>
            /// Only the guard's beforeMatched flag is read; the current hash fields are ignored
            /// here.
            /// </summary>
            internal bool IsText161NormalGuardMatched(PortApp.Manual150Guard g) {
                return g.beforeMatched;
            }

            internal string Text161LocaleCode(PortApp.Text161ExpectedLocale l) {
                return l.code;
            }

            /// <summary>
            /// Uses char.IsWhiteSpace, so spaces, tabs, newlines and Unicode space separators all
            /// count as non-glyphs; the next method has the same body.
            /// </summary>
            internal bool IsText161LabelGlyph(char c) {
                return !char.IsWhiteSpace(c);
            }

            internal bool IsText161NonSpaceChar(char c) {
                return !char.IsWhiteSpace(c);
            }

            /// <summary>
            /// A frame counts as written only when the artifact is complete and the writer
            /// confirmed it; either flag alone is not enough.
            /// </summary>
            internal bool IsText161FrameWritten(PortApp.Text161Frame f) {
                return f.completedArtifact && f.writerConfirmed;
            }

            /// <summary>
            /// Unlike the other button tests this one tolerates a null button and returns false for
            /// it.
            /// </summary>
            internal bool IsBrisatoSkipButton(Button b) {
                return b != null && b.name == "Brisato skip";
            }

            internal bool IsBrisatoNextButton(Button b) {
                return b != null && b.name == "Brisato next";
            }

            internal bool IsBrisatoSpeechText(Text t) {
                return t.name == "Brisato voice" || t.name == "Brisato practical goal";
            }

            /// <summary>
            /// The object name and its displayed text must both match exactly; the same name
            /// showing any other stage text fails.
            /// </summary>
            internal bool IsStage10DiscoveryText(Text t) {
                return t.name == "Discovery state" && t.text == "ETAPPE 10";
            }

            internal bool IsPrestigeInformationText(Text t) {
                return t.name == "Prestige information";
            }

            /// <summary>
            /// Same "N"-format GUID test as the Hunt124 and Mouse137 receipt checks.
            /// </summary>
            internal bool IsPost110ReceiptGuid(string id) {
                Guid parsed;
                return Guid.TryParseExact(id, "N", out parsed);
            }

            internal bool IsPost110SourceCopied(PortApp.Post110File s) {
                return s.copySha256 == s.sha256;
            }

            internal string Post110FirstIdentity(string s) {
                return s;
            }

            internal string Post110SecondIdentity(string s) {
                return s;
            }

            internal string Post110RecordId(PortCreatureRecord row) {
                return row.id;
            }

            internal string Post110InitialRecordId(PortCreatureRecord row) {
                return row.id;
            }

            internal bool IsPost110SourceUnchanged(PortApp.Post110File f) {
                return File.Exists(f.path) && PortApp.ProgressionSha256(f.path) == f.sha256;
            }

            internal bool IsReplay165NonSpaceChar(char c) {
                return !char.IsWhiteSpace(c);
            }

            internal bool IsReplay165NormalGuardMatched(PortApp.Manual150Guard g) {
                return g.beforeMatched;
            }

            /// <summary>
            /// Matches the whole argument exactly; a value with a suffix or different casing fails.
            /// </summary>
            internal bool IsResultReplay165SourceSwitch(string arg) {
                return arg == "-portResultReplay165Source";
            }

            internal string Replay165InputPath(PortApp.Build160Input f) {
                return f.path;
            }

            internal bool IsReplay165InputCopied(PortApp.Build160Input f) {
                return f.copySha256 == f.sha256;
            }

            internal string Replay165LocaleCode(PortApp.Replay165Locale l) {
                return l.code;
            }

            /// <summary>
            /// IsNullOrEmpty does not trim, so a whitespace-only title or subtitle still passes.
            /// </summary>
            internal bool HasReplay165Titles(PortApp.Replay165Locale l) {
                return !string.IsNullOrEmpty(l.title) && !string.IsNullOrEmpty(l.subtitle);
            }

            /// <summary>
            /// All three flags must hold; IsStart170LabelRendered applies the same rule to Start170
            /// labels.
            /// </summary>
            internal bool IsReplay165LabelRendered(PortApp.Replay165Label l) {
                return l.inside && l.fits && l.glyphsPresent;
            }

            /// <summary>
            /// Unlike the Post110 and Hunt124 checks there is no File.Exists step here, so the
            /// result rests entirely on the value FileSha256OrNull returns for f.path.
            /// </summary>
            internal bool IsReplay165InputUnchanged(PortApp.Build160Input f) {
                return PortApp.FileSha256OrNull(f.path) == f.sha256;
            }

            internal bool IsReplay165FrameWritten(PortApp.Replay165Frame f) {
                return f.completedArtifact && f.writerConfirmed;
            }

            /// <summary>
            /// Planned, Observed, Movement, Accepted, ArrivalMove, Counted and Checked moves all
            /// reduce to the same movement flag.
            /// </summary>
            internal bool IsStart170PlannedMove(PortApp.Start170Pointer m) {
                return m.movement;
            }

            internal bool IsStart170ObservedMove(PortApp.Start170Pointer m) {
                return m.movement;
            }

            internal bool IsStart170MovementPointer(PortApp.Start170Pointer m) {
                return m.movement;
            }

            /// <summary>
            /// Reads only actualMove, without checking that the pointer was a movement.
            /// </summary>
            internal bool HasStart170ActualMove(PortApp.Start170Pointer m) {
                return m.actualMove;
            }

            internal bool IsStart170MovementPointer2(PortApp.Start170Pointer m) {
                return m.movement;
            }

            internal bool HasStart170MovementName(Text t) {
                return PortApp.IsFirstPathMovementName(t.name);
            }

            internal string Start170TextName(Text t) {
                return t.name;
            }

            internal bool IsStart170NonSpaceChar(char c) {
                return !char.IsWhiteSpace(c);
            }

            /// <summary>
            /// Together with IsStart170LiveOrdinary this splits living enemies into bosses and
            /// ordinary enemies with no overlap; enemies at 0 health fall into neither.
            /// </summary>
            internal bool IsStart170LiveBoss(PortEnemy e) {
                return e.health > 0f && e.isBoss;
            }

            internal bool IsStart170LiveOrdinary(PortEnemy e) {
                return e.health > 0f && !e.isBoss;
            }

            /// <summary>
            /// A first-path text counts only if its content has at least one non-whitespace
            /// character.
            /// </summary>
            internal bool IsStart170FirstPathLabel(Text t) {
                return PortApp.IsFirstPathText(t) && !string.IsNullOrWhiteSpace(t.text);
            }

            /// <summary>
            /// Same as the label test, but it also leaves out the four shared inspector text names,
            /// so only first-path body copy remains.
            /// </summary>
            internal bool IsStart170FirstPathBodyText(Text t) {
                return PortApp.IsFirstPathText(t)
                    && t.name != "Health and movement"
                    && t.name != "Inspected skill"
                    && t.name != "Skill cost"
                    && t.name != "Skill state"
                    && !string.IsNullOrWhiteSpace(t.text);
            }

            internal bool IsStart170LabelRendered(PortApp.Start170Label l) {
                return l.inside && l.fits && l.glyphsPresent;
            }

            internal string Start170LabelName(PortApp.Start170Label l) {
                return l.name;
            }

            /// <summary>
            /// Both 177 flags must be set: the movement label must be recognised and its scope
            /// known.
            /// </summary>
            internal bool IsStart170KnownMovementLabel(PortApp.Start170Label l) {
                return l.recognizedMovement177 && l.scopeKnown177;
            }

            internal string Start170LabelName2(PortApp.Start170Label l) {
                return l.name;
            }

            /// <summary>
            /// This is the exact negation of IsStart170LabelRendered (De Morgan), so every label is
            /// either rendered or failed, never both.
            /// </summary>
            internal bool IsStart170FailedLabel(PortApp.Start170Label l) {
                return !l.inside || !l.fits || !l.glyphsPresent;
            }

            /// <summary>
            /// Builds a one-line diagnostic; bool.ToString yields "True" or "False", and rejections
            /// are joined with "|". For example: "Label [inside=True, fits=False, ...]".
            /// string.Join needs a non-null rejections177.
            /// </summary>
            internal string DescribeStart170FailedLabel(PortApp.Start170Label l) {
                return l.name + " [inside=" + l.inside.ToString() + ", fits=" + l.fits.ToString()
                    + ", glyphsPresent=" + l.glyphsPresent.ToString() + ", quadInside=" + l.quadInside.ToString()
                    + ", rule177=" + l.rule177 + ", rawStrictFits177=" + l.rawStrictFits177.ToString()
                    + ", rejections177=" + string.Join("|", l.rejections177) + "]";
            }

            /// <summary>
            /// When exactStateExpected is set, both the state and the files must be unchanged;
            /// otherwise only boundNativeRun is consulted and stateSame and filesSame are ignored.
            /// </summary>
            internal bool IsStart170LocaleStateKept(PortApp.Start170Locale v) {
                return v.exactStateExpected ? v.stateSame && v.filesSame : v.boundNativeRun;
            }

            internal bool IsStart170SwordLevel(PortLevel v) {
                return v.id == "sword";
            }

            internal bool IsStart170NormalGuardMatched(PortApp.Manual150Guard g) {
                return g.beforeMatched;
            }

            /// <summary>
            /// The "-port" prefix is case-sensitive, but "Source" may appear anywhere in any
            /// casing. For example, "-portResultReplay165Source" and "-portsource" pass, while
            /// "-PortXSource" fails.
            /// </summary>
            internal bool IsStart170SourceSwitch(string v) {
                return v.StartsWith("-port", StringComparison.Ordinal) && v.IndexOf("Source", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Selects movements issued but not yet performed, the complement of
            /// IsStart170ArrivedMove among movement pointers.
            /// </summary>
            internal bool IsStart170PendingMove(PortApp.Start170Pointer m) {
                return m.movement && !m.actualMove;
            }

            internal bool IsStart170AcceptedMove(PortApp.Start170Pointer m) {
                return m.movement;
            }

            internal bool IsStart170MoveForArrival(PortApp.Start170Pointer m) {
                return m.movement;
            }

            internal bool HasStart170Arrived(PortApp.Start170Pointer m) {
                return m.actualMove;
            }

            internal bool IsStart170LivingEnemy(PortEnemy e) {
                return e.health > 0f;
            }

            internal bool IsStart170ArrivedMove(PortApp.Start170Pointer m) {
                return m.movement && m.actualMove;
            }

            internal bool IsStart170RemainingText(Text t) {
                return t.name == "First path movement remaining170";
            }

            internal bool IsStart170BodyText(Text t) {
                return t.name == "First path movement body170";
            }

            internal bool IsStart170FirstPathReturn(Transform t) {
                return t.name == "First path return170";
            }

            internal bool IsStart170ReceiptGuid(string x) {
                Guid parsed;
                return Guid.TryParseExact(x, "N", out parsed);
            }

            internal bool IsStart170VictoryHunt(PortApp.Start170Hunt h) {
                return h.outcome == "victory";
            }

            /// <summary>
            /// Identity predicate, so a sequence of bools can be tested for all or any being true.
            /// </summary>
            internal bool IsStart170RowPreserved(bool ok) {
                return ok;
            }

            /// <summary>
            /// Cost is compared exactly with 0d; both 0.0 and -0.0 satisfy it, and an uncommitted
            /// zero-cost transaction does not.
            /// </summary>
            internal bool IsStart170FreeTransaction(PortApp.Build160Transaction t) {
                return t.committed && t.cost == 0d;
            }

            internal bool IsStart170CountedMove(PortApp.Start170Pointer m) {
                return m.movement;
            }

            internal bool IsStart170CheckedMove(PortApp.Start170Pointer m) {
                return m.movement;
            }

            /// <summary>
            /// Stricter than the Mouse137 one-click test because actualMove must also be set; for
            /// example, beforeClicks 2 and afterClicks 1 passes only if the move happened.
            /// </summary>
            internal bool IsStart170OneClickMove(PortApp.Start170Pointer m) {
                return m.accepted && m.matched && m.actualMove && m.beforeClicks > 0 && m.afterClicks == m.beforeClicks - 1;
            }

            internal bool IsStart170FrameWritten(PortApp.Start170Frame f) {
                return f.completedArtifact && f.writerConfirmed;
            }

            internal bool IsTechnique205Switch(string x) {
                return x == "-portTechnique205";
            }

            /// <summary>
            /// Allows one unit of slack; a rect 40 units tall accepts a preferredHeight of up to
            /// 41.
            /// </summary>
            internal bool TextFitsHeight(Text t) {
                return t.preferredHeight <= t.rectTransform.rect.height + 1f;
            }

            /// <summary>
            /// Selector returning the projectile's damage value unchanged.
            /// </summary>
            internal float ShotDamage(PortProjectile s) {
                return s.damage;
            }

            /// <summary>
            /// Stage 10 always passes whatever its boss key; any other stage passes only when its
            /// boss key differs from Theriz94Key.
            /// </summary>
            internal bool IsNotTheriz94BossStage(int stage) {
                return stage == 10 || PortRosterAnimationFrames.BossKey(stage) != Theriz94Key;
            }

            internal bool IsNotTheriz94Ally(PortDef ally) {
                return PortRosterAnimationFrames.AllyKey(ally.id) != Theriz94Key;
            }

            /// <summary>
            /// Requires both native stats and a kill; a killed boss without native stats does not
            /// count.
            /// </summary>
            internal bool IsTheriz94NativeKill(PortApp.Theriz94Boss b) {
                return b.nativeStats && b.killed;
            }

            internal bool IsTheriz94TracePassed(PortApp.Theriz94Trace t) {
                return t.passed;
            }

            /// <summary>
            /// The "Tutorial132 " prefix includes the trailing space and is matched ordinally; the
            /// three inspector names must match exactly.
            /// </summary>
            internal bool IsTutorial132InspectedText(Text t) {
                return t.name.StartsWith("Tutorial132 ", StringComparison.Ordinal)
                    || t.name == "Skill cost"
                    || t.name == "Skill state"
                    || t.name == "Inspected skill";
            }

            /// <summary>
            /// Level 0 is the unrecruited state here; IsTutorial132StillUnrecruitedAlly has the
            /// same body.
            /// </summary>
            internal bool IsTutorial132UnrecruitedAlly(PortLevel level) {
                return level.level == 0;
            }

            /// <summary>
            /// The id must be exactly "sword" and the level exactly 2;
            /// IsTutorial132IntroSwordLevel2 repeats the same test.
            /// </summary>
            internal bool IsTutorial132SavedSwordLevel2(PortLevel level) {
                return level.id == "sword" && level.level == 2;
            }

            internal bool IsTutorial132IntroSwordLevel2(PortLevel level) {
                return level.id == "sword" && level.level == 2;
            }

            /// <summary>
            /// The text name must match exactly, and the text must be non-empty; a whitespace-only
            /// text still passes.
            /// </summary>
            internal bool IsTutorial132MovementEvidence(Text t) {
                return t.name == "Tutorial132 movement evidence" && !string.IsNullOrEmpty(t.text);
            }

            internal bool IsTutorial132StillUnrecruitedAlly(PortLevel level) {
                return level.level == 0;
            }

            internal string Weapon193DefId(PortDef d) {
                return d.id;
            }

            internal bool IsWeapon204Switch(string x) {
                return x == "-portWeapon204";
            }

            internal bool IsWeapon204TreeSwitch(string x) {
                return x == "-portWeapon204Tree";
            }

            /// <summary>
            /// For example, id "bow" gives "193-bow.png"; a null id yields "193-.png", because
            /// string concatenation treats null as empty.
            /// </summary>
            internal string Weapon193CaptureFile(string id) {
                return "193-" + id + ".png";
            }

            internal string OrbitalWeaponId(PortOrbital o) {
                return o.weaponId;
            }

            /// <summary>
            /// Looks only at whether the id is a key in PortWeaponAnimation193.Clips; the clip
            /// itself is not inspected.
            /// </summary>
            internal bool HasWeapon193Clip(string id) {
                return PortWeaponAnimation193.Clips.ContainsKey(id);
            }

            internal PortWeaponAnimation193.Prop Weapon193ClipShape(PortWeaponAnimation193.Clip clip) {
                return clip.Shape;
            }

            /// <summary>
            /// Counts entries in hitEnemyIds; any duplicates in that collection are counted too.
            /// </summary>
            internal int ShotHitCount(PortProjectile s) {
                return s.hitEnemyIds.Count;
            }

            internal bool IsBowShot(PortProjectile s) {
                return s.weaponId == "bow";
            }

            internal bool IsShurikenShot(PortProjectile s) {
                return s.weaponId == "shuriken";
            }

            /// <summary>
            /// Strictly less than 27, so a witness at exactly 27 units from the origin fails.
            /// </summary>
            internal bool cut(PortApp.WeaponWitness193 w) {
                return w.originDistance < 27f;
            }
        }

        /// <summary>
        /// Holds the launch proof p, references captured before the check, and optional input
        /// components. Callbacks raise counters on p while RunWelcomeContract compares the captured
        /// references with the app's live ones.
        /// </summary>
        private sealed class Shutdown125Session
        {
            /// <summary>
            /// Shared proof record; the callbacks and the contract both write to it, and
            /// p.completed is its final verdict.
            /// </summary>
            public PortApp.Shutdown125Proof p;
            public PortApp app;
            /// <summary>
            /// Created and disposed inside RunWelcomeContract and set back to null once drained.
            /// </summary>
            public PortQaFrameCapture capture;
            /// <summary>
            /// Must reference app.game.State before the contract runs, because the final check
            /// compares it by reference and p.initialStateJson must already hold its JSON.
            /// </summary>
            public PortState state;
            /// <summary>
            /// legacy, journal, dig and trail must be the app's service instances at setup; a
            /// replaced service fails servicesUnchanged.
            /// </summary>
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            /// <summary>
            /// module, ray and es may be null; a null component counts as parked in the input
            /// check.
            /// </summary>
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public EventSystem es;

            /// <summary>
            /// Counts only notices whose text starts with "Save failed: " (ordinal); null messages
            /// are ignored, and any count blocks completion.
            /// </summary>
            internal void OnNotice(string message) {
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) {
                    p.saveFailures++;
                }
            }

            /// <summary>
            /// Every combat message is counted whatever its text; a passive Welcome must record
            /// zero.
            /// </summary>
            internal void OnCombat(string message) {
                p.combatEvents++;
            }

            /// <summary>
            /// Only LogType.Exception is counted; errors, warnings and asserts are left out.
            /// </summary>
            internal void OnLog(string message, string stack, LogType type) {
                if (type == LogType.Exception) {
                    p.runtimeExceptions++;
                }
            }

            /// <summary>
            /// Coroutine that checks isolation before the first yield, waits for the Welcome screen
            /// to render, takes one capture, then records each contract flag on p.
            /// </summary>
            internal IEnumerator RunWelcomeContract() {
                PortApp.RequireShutdown125(!string.IsNullOrEmpty(p.output) && !string.IsNullOrEmpty(p.profile), "early isolated launch completed");
                // Accepts exactly 1600x900 or 1280x720; a mixed pair such as 1600x720 fails.
                PortApp.RequireShutdown125(p.width == 1600 && p.height == 900 || p.width == 1280 && p.height == 720, "two explicit initial dimensions only");
                p.earlyIsolation = app.game.SavePathOverride == p.profile && app.game.ProfileSavePath == p.profile;
                // The settings path must equal output combined with "desktop-display119.json", and
                // the app must report its display launch as protected.
                p.settingsIsolated = p.settingsPath == Path.Combine(p.output, "desktop-display119.json") && app.displayLaunchProtected119;
                PortApp.RequireShutdown125(p.earlyIsolation && p.settingsIsolated, "profile and settings bound before Welcome");
                // One frame, then half a second of real time unaffected by timeScale, then forced
                // canvas layout and end of frame, so the capture sees a fully drawn Welcome.
                yield return null;
                yield return new WaitForSecondsRealtime(0.5f);
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();

                PortApp.RequireShutdown125(app.currentScreen == "welcome" && app.overlay == null && app.game.State.screen == "welcome"
                    && !app.game.State.inCombat && !app.game.State.autoCombat.active && !app.game.State.pendingCombatChoice, "passive Welcome only");
                // The canvas must be within one unit of 1600x900, whichever of the two launch
                // sizes p carries.
                PortApp.RequireShutdown125(Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f, "configured canvas initialized");
                capture = new PortQaFrameCapture(p.output, 1, 15f);
                PortApp.RequireShutdown125(capture.Capture(Path.Combine(p.output, p.capture)), "single native Welcome capture");
                // Waits for the capture to flush before reading its counters, so Requested and
                // Written reflect the finished write.
                yield return capture.Flush();

                p.captureRequested = capture.Requested;
                p.captureWritten = capture.Written;
                // Exactly one request and one written frame; a second capture or a failed write
                // leaves capturesDrained false.
                p.capturesDrained = capture.Succeeded && capture.Finished && p.captureRequested == 1 && p.captureWritten == 1;
                // Disposed and cleared so the field does not keep a disposed capture.
                capture.Dispose();
                capture = null;
                p.finalStateJson = JsonUtility.ToJson(app.game.State);
                // Requires both the same State object and JSON identical to the snapshot taken
                // before the contract.
                p.stateUnchanged = ReferenceEquals(state, app.game.State) && p.initialStateJson == p.finalStateJson;
                p.servicesUnchanged = ReferenceEquals(legacy, app.legacyJourney)
                    && ReferenceEquals(legacy, app.game.LegacyJourney)
                    && ReferenceEquals(journal, app.fieldJournal)
                    && ReferenceEquals(dig, app.excavation)
                    && ReferenceEquals(trail, app.fieldTrail);
                p.welcomeUnchanged = app.currentScreen == "welcome" && app.overlay == null && app.game.State.screen == "welcome"
                    && !app.game.State.inCombat && !app.game.State.autoCombat.active && !app.game.State.pendingCombatChoice;
                p.settingsMissing = !File.Exists(p.settingsPath);
                // The pattern is the profile's file name plus "*", so any file starting with that
                // name, including suffixed companions, counts as a created profile.
                p.profileMissing = !Directory.GetFiles(p.output, Path.GetFileName(p.profile) + "*").Any();
                // Input counts as parked only when isolated policy input is on and every present
                // desktop input, input module, raycaster and navigation source is disabled.
                p.inputParked = app.isolatedPolicyInput
                    && (app.desktopInput == null || !app.desktopInput.enabled)
                    && (module == null || !module.enabled)
                    && (ray == null || !ray.enabled)
                    && (es == null || !es.sendNavigationEvents);
                p.normalUpdates = app.enabled && app.game.enabled;
                // lastFrame must exceed firstFrame, which the yields above guarantee if firstFrame
                // was recorded before the contract started.
                p.lastFrame = Time.frameCount;
                // Every isolation, absence, state, service, input and capture flag must hold, with
                // zero save failures, exceptions and combat events.
                p.completed = p.earlyIsolation && p.settingsIsolated && p.settingsMissing && p.profileMissing
                    && p.stateUnchanged && p.servicesUnchanged && p.welcomeUnchanged && p.normalUpdates
                    && p.inputParked && p.capturesDrained && p.lastFrame > p.firstFrame
                    && p.saveFailures == 0 && p.runtimeExceptions == 0 && p.combatEvents == 0;
                // The combined verdict goes through RequireShutdown125 only after every flag has
                // been written to p, so a failed run still leaves each flag readable.
                PortApp.RequireShutdown125(p.completed, "complete passive Welcome contract");
            }
        }

        private sealed partial class Start170Session
        {
            /// <summary>
            /// Shared proof record; notices, events, counters and the current operation label all
            /// live on it.
            /// </summary>
            public PortApp.Start170Proof p;
            /// <summary>
            /// Realtime baseline; every elapsed time written to notices, events and hunts is
            /// realtimeSinceStartup minus this value.
            /// </summary>
            public float started;
            /// <summary>
            /// May be null; combat and boss callbacks update hunt-level fields only while a hunt is
            /// active.
            /// </summary>
            public PortApp.Start170Hunt activeHunt;
            /// <summary>
            /// Game whose State the Start and settlement callbacks snapshot, so it must be set
            /// before combat events arrive.
            /// </summary>
            public PortGame fixture;
            public int resultFrame;
            public PortFieldJournal journal;
            public PortLegacyJourney legacy;
            public PortFieldTrail trail;
            public EventSystem es;
            public PortApp app;
            public float lastMoveCore;
            public PortGame original;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public PortQaFrameCapture captures;
            public string output;
            public PortExcavation dig;
            public string oldScreen;
            public GameObject oldSelection;
            public PortTutorialPractice132 oldTutorial;
            public RectTransform oldTutorialCard;
            public bool edition190;
            public GameObject holder;
            public System.Action<string> notices;
            public Application.LogCallback logger;
            public System.Action<string> combat;
            public System.Action<PortEnemy, bool> creature;
            public bool bound;
            public bool finiteCaptured;
            public bool zeroCaptured;
            public float nextObservation;
            public System.Func<string, bool> cvm;

            /// <summary>
            /// Keeps the latest notice for failure messages and appends
            /// "frame|elapsed|operation|message". Notices starting with "Save failed: " also raise
            /// saveFailures.
            /// </summary>
            internal void RecordNotice(string message) {
                p.lastNotice = message;
                p.notices.Add(UnityEngine.Time.frameCount.ToString() + "|" + (UnityEngine.Time.realtimeSinceStartup - started).ToString() + "|" + p.operation + "|" + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) {
                    p.saveFailures++;
                }
            }

            /// <summary>
            /// Logs every event in the same frame|elapsed|operation format, then handles Start,
            /// Exit and the two settlement outcomes.
            /// </summary>
            internal void RecordCombatEvent(string evt) {
                p.events.Add(UnityEngine.Time.frameCount.ToString() + "|" + (UnityEngine.Time.realtimeSinceStartup - started).ToString() + "|" + p.operation + "|" + evt);
                if (evt == "Start") {
                    p.nativeStarts++;
                    // A Start with an active hunt snapshots wall time, frame, health, clicks,
                    // click capacity, combat timer and full state JSON for later comparison.
                    if (activeHunt != null) {
                        activeHunt.starts++;
                        activeHunt.startWall = UnityEngine.Time.realtimeSinceStartup - started;
                        activeHunt.nativeStartFrame = UnityEngine.Time.frameCount;
                        activeHunt.nativeStartHealth = fixture.State.currentHealth;
                        activeHunt.nativeStartClicks = fixture.State.movementClicks;
                        activeHunt.nativeStartCapacity = fixture.State.maxMovementClicks;
                        activeHunt.nativeStartCore = fixture.State.combatTimer;
                        activeHunt.nativeStartRam = UnityEngine.JsonUtility.ToJson((object)fixture.State);
                    }
                }
                if (evt == "Exit") {
                    p.nativeExits++;
                }
                // BossVictory and Death each count as one settlement and set resultFrame, so
                // settlements equals victories plus deaths from this path.
                if (evt == "BossVictory" || evt == "Death") {
                    if (evt == "BossVictory") {
                        p.nativeVictories++;
                    } else {
                        p.nativeDeaths++;
                    }
                    resultFrame = UnityEngine.Time.frameCount;
                    p.settlements++;
                    if (activeHunt != null) {
                        activeHunt.settled = true;
                        // The outcome string is "victory" or "death", which IsStart170VictoryHunt
                        // later filters on.
                        activeHunt.outcome = evt == "BossVictory" ? "victory" : "death";
                        activeHunt.endWall = UnityEngine.Time.realtimeSinceStartup - started;
                        activeHunt.endCore = fixture.State.combatTimer;
                        activeHunt.endClicks = fixture.State.movementClicks;
                        activeHunt.kills = fixture.State.combatKills;
                        activeHunt.health = fixture.State.currentHealth;
                        activeHunt.combatCoins = fixture.State.combatCoins;
                        activeHunt.coinsAfter = fixture.State.coins;
                    }
                }
            }

            /// <summary>
            /// Non-boss and null enemies are ignored; killed=true counts a boss kill and false
            /// counts a spawn, both globally and on the active hunt.
            /// </summary>
            internal void RecordBossEvent(PortEnemy enemy, bool killed) {
                if (enemy == null || !enemy.isBoss) {
                    return;
                }
                if (killed) {
                    p.bossKills++;
                    if (activeHunt != null) {
                        activeHunt.bossKills++;
                    }
                } else {
                    p.bossSpawns++;
                    if (activeHunt != null) {
                        activeHunt.bossSpawns++;
                    }
                }
                // Boss lines use "frame|nativeBoss|killed|id|health/maxHealth" and carry no
                // elapsed time or operation label.
                p.events.Add(UnityEngine.Time.frameCount.ToString() + "|nativeBoss|" + killed.ToString() + "|" + enemy.id + "|" + enemy.health.ToString() + "/" + enemy.maxHealth.ToString());
            }

            /// <summary>
            /// Only exceptions are counted, and their message and stack are appended to the event
            /// log for diagnosis.
            /// </summary>
            internal void RecordLog(string message, string stack, LogType type) {
                if (type == LogType.Exception) {
                    p.runtimeExceptions++;
                    p.events.Add("Exception:" + message + " " + stack);
                }
            }

            internal void RequireHealthyRun() {
                // Fails with the current operation and the last notice attached, so the failure
                // shows where the run was.
                PortApp.Start170Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.operation + "; " + p.lastNotice);
                // The whole session must finish within 150 realtime seconds of started.
                PortApp.Start170Require(UnityEngine.Time.realtimeSinceStartup - started < 150f, "one90-second hunt plus bounded setup/settlement/reload");
            }

            /// <summary>
            /// Waits one frame plus 0.21 real seconds and forces canvas layout, so health is
            /// checked after the UI has caught up.
            /// </summary>
            internal IEnumerator SettleAndCheckHealth() {
                yield return null;
                yield return new UnityEngine.WaitForSecondsRealtime(0.21f);
                UnityEngine.Canvas.ForceUpdateCanvases();
                RequireHealthyRun();
            }

            /// <summary>
            /// Serializes a list copy of journal.Records wrapped in PortJournalSave, giving a
            /// comparable text snapshot of the in-memory journal.
            /// </summary>
            internal string SerializeJournalRecords() {
                return UnityEngine.JsonUtility.ToJson((object)new PortJournalSave {
                    records = System.Linq.Enumerable.ToList(journal.Records)
                });
            }

            /// <summary>
            /// Returns the fixed marker "&lt;missing&gt;" for an absent journal file, so two
            /// readings of an absent file compare equal without hashing.
            /// </summary>
            internal string HashJournalFile() {
                if (!System.IO.File.Exists(p.profile + ".journal.json")) {
                    return "<missing>";
                }
                return PortApp.ProgressionSha256(p.profile + ".journal.json");
            }

            /// <summary>
            /// The journal is idle when nothing is unsaved, it can save and observe, and it is
            /// either Ready on its Primary view or Fresh with an Empty view and no journal file on
            /// disk.
            /// </summary>
            internal bool IsJournalIdle() {
                return !journal.HasUnsavedObservations
                    && journal.CanSave
                    && journal.CanObserve
                    && ((journal.StorageState == PortJournalStorageState.Ready
                        && journal.ViewSource == PortJournalViewSource.Primary)
                        || (journal.StorageState == PortJournalStorageState.Fresh
                        && journal.ViewSource == PortJournalViewSource.Empty
                        && !System.IO.File.Exists(p.profile + ".journal.json")));
            }

            /// <summary>
            /// Joins seven legacy values with "|" in a fixed order, so any change to one of them
            /// changes the string.
            /// </summary>
            internal string LegacyFingerprint() {
                return legacy.CompletedStages.ToString() + "|" + legacy.TotalVictories.ToString() + "|"
                    + legacy.TotalKills.ToString() + "|" + legacy.TotalSkillCasts.ToString() + "|" + legacy.SelectedMode + "|"
                    + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory.ToString();
            }

            /// <summary>
            /// Combines opt-in, hint and pending-victory flags with the storage problem text; a
            /// null StorageProblem concatenates as empty.
            /// </summary>
            internal string TrailFingerprint() {
                return trail.OptIn.ToString() + "|" + trail.HasHint.ToString() + "|" + trail.HasPendingVictory.ToString() + "|"
                    + trail.StorageProblem;
            }
        }
    }
}
