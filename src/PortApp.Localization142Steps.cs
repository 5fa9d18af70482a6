/*
 * Runs a scripted localization check as hand-built coroutine state machines, and provides the
 * hooks and predicates a loot check session polls. In the step routine, MoveNext calls Advance,
 * which runs one numbered state per call: it presses UI buttons through the session, asserts
 * outcomes with Localization142Require, and returns the next wait object through YieldValue. The
 * capture routine settles, waits for end of frame, records text geometry into the shared proof
 * record p, and then requests a PNG. Flags in p, such as geometryMatched and draftReadonly147, are
 * ANDed across steps and checked later by the step routine. The Loot192 session counts notices,
 * creature events and exception logs into its own proof record and answers queries about the game
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour {
sealed partial class Localization142Session {
internal sealed partial class Localization142StepRoutine : IEnumerator<object>, IEnumerator, System.IDisposable {
/// <summary>
/// If Advance throws, completed stays false and the finally block disposes the routine before the
/// exception propagates; a normal return, whether true or false, skips the dispose.
/// </summary>
bool System.Collections.IEnumerator.MoveNext () {
bool completed = false;
try {
bool more = Advance ();
completed = true;
return more;
} finally {
if (!completed) {
((System.IDisposable)this).Dispose ();
}}
}
/// <summary>
/// Each call runs exactly one state. Every case first resets state to -1, so a throw partway
/// through leaves the routine finished; YieldValue then stores the wait object and the next state
/// number. Returning false ends the coroutine.
/// </summary>
bool Advance () {
PortApp.Localization142Session session = run;
switch (state) {
case 0: {
state = -1;
// Before anything is written, the output directory must be non-empty, the game must save to the
// session profile, and the language store must report Missing.
bool missingPaths = !string.IsNullOrEmpty (session.p.output) && session.app.game.ProfileSavePath == session.p.profile && session.app.languageStore142.Missing;
PortApp.Localization142Require (missingPaths, "early own missing paths");
// Both settings paths must resolve into the output directory, for example output "out" gives
// "out/desktop-language142.json", so the fixture write below lands there.
session.p.earlyIsolation = session.p.languagePath == System.IO.Path.Combine (session.p.output, "desktop-language142.json") && session.p.displayPath == System.IO.Path.Combine (session.p.output, "desktop-display119.json");
PortApp.Localization142Require (session.p.earlyIsolation, "settings isolation");
return YieldValue (session.Settle (), 1);
}
case 1: {
state = -1;
// CreateNew throws if the display file already exists, so this step fails unless the run starts
// without one.
using (System.IO.FileStream display = new System.IO.FileStream (session.p.displayPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
byte[] fixture = System.Text.Encoding.UTF8.GetBytes ("{\"version\":2,\"preset\":\"window720\"}");
display.Write (fixture, 0, fixture.Length);
}
// The store reloads from the fixture just written and must classify it as Protected before the
// display options are opened.
session.app.displayStore119.Load ();
PortApp.Localization142Require (session.app.displayStore119.Status == PortDisplayStoreStatus119.Protected, "ownfuture display fixture protected");
session.Press ("Display options119");
return YieldValue (session.Settle (), 2);
}
case 2:
state = -1;
session.Press ("Language entry142");
return YieldValue (session.Settle (), 3);
case 3:
state = -1;
// The language modal must still open while the display settings are protected.
session.p.protectedDisplayLanguageAccessible = session.app.modalId == "language142";
PortApp.Localization142Require (session.p.protectedDisplayLanguageAccessible, "protected display does not block language");
// Walks every supported language in order; NextLanguage snapshots the current state and selects
// the first one.
languages = PortLocalization142.Supported;
languageIndex = 0;
return NextLanguage (session);
case 4:
state = -1;
// One extra end-of-frame wait after settling comes before case 5 inspects the option buttons.
return YieldValue (new UnityEngine.WaitForEndOfFrame (), 5);
case 5: {
state = -1;
PortApp.Localization142Require (session.app.languageDraft142 == languageOption.code, "draft selection");
// Only active option buttons are gathered; the predicate delegates are cached in ProofLambdas on
// first use.
UnityEngine.UI.Button[] options = session.app.overlay.GetComponentsInChildren<UnityEngine.UI.Button> (false).Where (PortApp.ProofLambdas.isLanguageOption ?? (PortApp.ProofLambdas.isLanguageOption = PortApp.ProofLambdas.avy.IsLanguageOption)).ToArray ();
// Exactly one option may carry the marker, and the selected one must read "[ " + its native name +
// " ]", taking the native name at the same index as its code in Supported. Single throws if no
// button, or more than one, matches the filter.
bool markerShown = options.Count (PortApp.ProofLambdas.isMarkedOption ?? (PortApp.ProofLambdas.isMarkedOption = PortApp.ProofLambdas.avy.IsMarkedOption)) == 1 && options.Single<UnityEngine.UI.Button> (languageOption.IsOption).GetComponentInChildren<UnityEngine.UI.Text> ().text == "[ " + PortLocalization142.NativeNames[System.Array.IndexOf (PortLocalization142.Supported, languageOption.code)] + " ]";
// Selecting an option must leave the runtime language, the stored language and the file untouched.
// A file that was missing must still be missing; otherwise its bytes must equal the snapshot.
bool unchanged = PortLocalization142.Language == runtimeBefore && session.app.languageStore142.Language == storeBefore && (fileMissingBefore ? !System.IO.File.Exists (session.p.languagePath) : System.IO.File.ReadAllBytes (session.p.languagePath).SequenceEqual (bytesBefore));
// The flag is ANDed across languages, so one failing sample keeps it false; draftSamples147 counts
// how many samples were checked.
session.p.draftReadonly147 &= markerShown & unchanged;
session.p.draftSamples147++;
PortApp.Localization142Require (session.p.draftReadonly147, "visible single draft marker beforeApply without runtime/store/file mutation");
session.Press ("Language apply142");
return YieldValue (session.Settle (), 6);
}
case 6:
state = -1;
// CheckCommit verifies the applied code before the screenshot named after it is taken, for example
// code "fr" gives "142-language-fr.png".
session.CheckCommit (languageOption.code);
return YieldValue (session.CaptureFrame ("142-language-" + languageOption.code + ".png"), 7);
case 7:
state = -1;
// The per-language snapshots are cleared before the index advances.
runtimeBefore = null;
storeBefore = null;
bytesBefore = null;
languageOption = null;
languageIndex++;
return NextLanguage (session);
case 8:
state = -1;
// After nl is selected and cancelled, the runtime language and file bytes must equal the baseline,
// and the modal must be back on display119.
session.p.cancelUnchanged = PortLocalization142.Language == baselineLanguage && System.IO.File.ReadAllBytes (session.p.languagePath).SequenceEqual (baselineBytes) && session.app.modalId == "display119";
PortApp.Localization142Require (session.p.cancelUnchanged, "cancel discards draft");
session.Press ("Language entry142");
return YieldValue (session.Settle (), 9);
case 9:
state = -1;
session.Press ("Language option142 fr");
// Opening the language file with FileShare.Read makes the next apply's write fail; state -3 marks
// that the lock stream is held.
lockStream = new System.IO.FileStream (session.p.languagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
state = -3;
session.Press ("Language apply142");
return YieldValue (session.Settle (), 10);
case 10: {
state = -3;
// The failed apply must keep the old language and file bytes and must set a non-empty Problem.
session.p.failedCommitUnchanged = PortLocalization142.Language == baselineLanguage && System.IO.File.ReadAllBytes (session.p.languagePath).SequenceEqual (baselineBytes) && !string.IsNullOrEmpty (session.app.languageStore142.Problem);
// This counts as the intended failure only when the store reports the Replace operation, an
// exception type and a non-zero HRESULT.
bool intentional = session.app.languageStore142.LastCommitOperation == "Replace" && !string.IsNullOrEmpty (session.app.languageStore142.LastCommitExceptionType) && session.app.languageStore142.LastCommitHResult != 0;
// The failure details are added to the proof whether or not the check below passes.
PortApp.Localization147LanguageFailure failure = new PortApp.Localization147LanguageFailure ();
failure.desired = "fr";
failure.priorStore = session.app.languageStore142.Language;
failure.priorRuntime = PortLocalization142.Language;
failure.phase = session.app.languageStore142.LastCommitOperation;
failure.exceptionType = session.app.languageStore142.LastCommitExceptionType;
failure.hresult = session.app.languageStore142.LastCommitHResult;
failure.rawMessage = session.app.languageStore142.Problem;
failure.intentional = intentional;
session.p.languageFailures147.Add (failure);
PortLocalizedText142 status = session.app.languageStatus142 as PortLocalizedText142;
// The status is compared against its source string, not against the rendered translation.
session.p.actionableError147 = status?.Source142 == "Auswahl nicht gespeichert. Deine bisherige Sprache bleibt erhalten. Erneut Übernehmen oder Abbrechen.";
// This passes when there is no notice, the notice is hidden, or it is not the saved-success
// message.
session.p.oldSuccessHidden147 = session.app.notice == null || !session.app.notice.gameObject.activeSelf || (session.app.notice as PortLocalizedText142)?.Source142 != "Sprache gespeichert.";
PortApp.Localization142Require (intentional && session.p.failedCommitUnchanged && session.p.actionableError147 && session.p.oldSuccessHidden147, "real own settings write failure with actionable localized status and no stale own success");
// The lock is released before the retry apply so that write can succeed; ReleaseLock also moves
// state off -3.
ReleaseLock ();
lockStream = null;
session.Press ("Language apply142");
return YieldValue (session.Settle (), 11);
}
case 11:
state = -1;
session.CheckCommit ("fr");
// The retry of "fr" is recorded only after CheckCommit has checked it.
session.p.retryCommitted = true;
// These are two presses with no settle between them: select de, then apply at once.
session.Press ("Language option142 de");
session.Press ("Language apply142");
return YieldValue (session.Settle (), 12);
case 12:
state = -1;
session.CheckCommit ("de");
session.Press ("Language cancel142");
return YieldValue (session.Settle (), 13);
case 13:
state = -1;
return YieldValue (session.CaptureFrame ("142-12-settings.png"), 14);
case 14:
state = -1;
session.Press ("Display return119");
return YieldValue (session.Settle (), 15);
case 15:
state = -1;
// normalUpdates is recorded but not asserted; only the accumulated geometry flag must hold before
// the routine ends.
session.p.normalUpdates = session.app.enabled && session.app.game.enabled;
PortApp.Localization142Require (session.p.geometryMatched, "all visible menu geometry");
return false;
default:
return false;
}
}
bool NextLanguage (PortApp.Localization142Session session) {
// For example, with 3 supported codes, indices 0 to 2 each select and check a language, and index
// 3 falls through to the cancel check.
if (languageIndex < languages.Length) {
languageOption = new PortApp.LanguageOptionFilter ();
languageOption.code = languages[languageIndex];
runtimeBefore = PortLocalization142.Language;
storeBefore = session.app.languageStore142.Language;
fileMissingBefore = !System.IO.File.Exists (session.p.languagePath);
bytesBefore = fileMissingBefore ? null : System.IO.File.ReadAllBytes (session.p.languagePath);
session.Press ("Language option142 " + languageOption.code);
return YieldValue (session.Settle (), 4);
}
languages = null;
// The baseline is read after the last apply has run; ReadAllBytes throws if the file is absent.
baselineBytes = System.IO.File.ReadAllBytes (session.p.languagePath);
baselineLanguage = PortLocalization142.Language;
// nl is selected and then cancelled within one settle, and case 8 checks that nothing changed.
session.Press ("Language option142 nl");
session.Press ("Language cancel142");
return YieldValue (session.Settle (), 8);
}
/// <summary>
/// Stores the value the coroutine runner reads from Current and sets the state the next MoveNext
/// resumes from; it always returns true so iteration continues.
/// </summary>
bool YieldValue (object value, int nextState) {
current = value;
state = nextState;
return true;
}
/// <summary>
/// Resets state to -1 before disposing, so state no longer shows the lock as held; a null stream is
/// skipped.
/// </summary>
void ReleaseLock () {
state = -1;
if ((object)lockStream != null) {
((System.IDisposable)lockStream).Dispose ();
}}
object System.Collections.Generic.IEnumerator<object>.Current {
[System.Diagnostics.DebuggerHiddenAttribute]
get {
return current;
}}
[System.Diagnostics.DebuggerHiddenAttribute]
void System.Collections.IEnumerator.Reset () {
throw new System.NotSupportedException ();
}
object System.Collections.IEnumerator.Current {
[System.Diagnostics.DebuggerHiddenAttribute]
get {
return current;
}}
}
/// <summary>
/// A three-step coroutine: it yields Settle, then end of frame, then measures every active Text
/// under the overlay, or under the screen root when there is no overlay, records the results and
/// requests a PNG named by file.
/// </summary>
internal sealed class Localization142CaptureRoutine : IEnumerator<object>, IEnumerator, System.IDisposable {
private int state;
private object current;
public PortApp.Localization142Session run;
public string @file;
[System.Diagnostics.DebuggerHiddenAttribute]
public Localization142CaptureRoutine (int state) {
this.state = state;
}
[System.Diagnostics.DebuggerHiddenAttribute]
void System.IDisposable.Dispose () {
}
bool System.Collections.IEnumerator.MoveNext () {
PortApp.Localization142Session session = run;
switch (state) {
case 0:
state = -1;
current = session.Settle ();
state = 1;
return true;
case 1:
state = -1;
current = new UnityEngine.WaitForEndOfFrame ();
state = 2;
return true;
case 2: {
state = -1;
// Forcing a canvas update makes the rects and preferred sizes current before they are measured.
UnityEngine.Canvas.ForceUpdateCanvases ();
PortApp.Localization142Frame frame = new PortApp.Localization142Frame ();
frame.@file = @file;
frame.language = PortLocalization142.Language;
frame.modal = session.app.modalId;
frame.screen = session.app.currentScreen;
frame.frame = UnityEngine.Time.frameCount;
UnityEngine.RectTransform root = session.app.overlay != null ? session.app.overlay : session.app.screenRoot;
foreach (UnityEngine.UI.Text text in root.GetComponentsInChildren<UnityEngine.UI.Text> (false)) {
UnityEngine.RectTransform rect = text.rectTransform;
UnityEngine.Vector3[] corners = new UnityEngine.Vector3[4];
rect.GetWorldCorners (corners);
// A text counts as inside only if all four of its world corners pass IsOnScreen.
bool inside = corners.All (PortApp.ProofLambdas.isOnScreen ?? (PortApp.ProofLambdas.isOnScreen = PortApp.ProofLambdas.avy.IsOnScreen));
bool fits = text.preferredHeight <= rect.rect.height + 1.0f && (text.horizontalOverflow == UnityEngine.HorizontalWrapMode.Wrap || text.preferredWidth <= rect.rect.width + 1.0f);
PortApp.Localization142Geometry geometry = new PortApp.Localization142Geometry ();
geometry.name = text.name;
geometry.source = (text as PortLocalizedText142)?.Source142 ?? text.text;
geometry.text = text.text;
geometry.font = text.font?.name;
geometry.width = rect.rect.width;
geometry.height = rect.rect.height;
geometry.preferredHeight = text.preferredHeight;
geometry.preferredWidth = text.preferredWidth;
// For example, font size 14 at a canvas scale of 1.5 gives 21 pixels.
geometry.fontPixels = text.fontSize * session.app.canvas.scaleFactor;
geometry.inside = inside;
geometry.fits = fits;
frame.geometry.Add (geometry);
// The flag is ANDed, so a single text that is off screen or overflowing fails geometryMatched for
// the rest of the run.
session.p.geometryMatched &= inside & fits;
// Each character matching IsCjkGlyph must exist in the text's font; a failure names the code as
// four hex digits, for example 0x4E00 prints 4E00.
foreach (char glyph in text.text.Where (PortApp.ProofLambdas.isCjkGlyph ?? (PortApp.ProofLambdas.isCjkGlyph = PortApp.ProofLambdas.avy.IsCjkGlyph))) {
bool rendered = text.font != null && text.font.HasCharacter (glyph);
PortApp.Localization142Require (rendered, "rendered CJK glyph " + ((int)glyph).ToString ("X4") + "/" + text.name);
}
}
session.p.frames.Add (frame);
// The frame record is stored before the capture request, and a false return from Capture fails the
// step.
PortApp.Localization142Require (session.captures.Capture (System.IO.Path.Combine (session.p.output, @file)), "PNG requested");
return false;
}
default:
return false;
}
}
object System.Collections.Generic.IEnumerator<object>.Current {
[System.Diagnostics.DebuggerHiddenAttribute]
get {
return current;
}}
[System.Diagnostics.DebuggerHiddenAttribute]
void System.Collections.IEnumerator.Reset () {
throw new System.NotSupportedException ();
}
object System.Collections.IEnumerator.Current {
[System.Diagnostics.DebuggerHiddenAttribute]
get {
return current;
}}
}
}
/// <summary>
/// Selects the language option button whose name ends in the stored code.
/// </summary>
sealed class LanguageOptionFilter {
public string code;
public LanguageOptionFilter () {

}
internal bool IsOption (UnityEngine.UI.Button button) {
// The match is exact: code "de" matches only "Language option142 de".
return button.name == "Language option142 " + code;
}
}
sealed partial class Loot192Session {
public PortApp.Loot192Proof p;
public PortApp app;
public UnityEngine.EventSystems.EventSystem es;
public PortQaFrameCapture capture;
/// <summary>
/// Cached delegate for IsFarSpear, created on the first SpearThrown call.
/// </summary>
public System.Func<PortProjectile, bool> isFarSpear;
public Loot192Session () {

}
internal void OnNotice (string text) {
// The prefix match is ordinal, so only notices that begin exactly with "Save failed: " are
// counted.
if (text.StartsWith ("Save failed: ", System.StringComparison.Ordinal)) {
p.saveFailures++;
}}
/// <summary>
/// Boss and elite enemies are skipped entirely. For other enemies, a kill increments kills, and any
/// other call counts as a spawn: the first spawn records the combat timer, and each spawn updates
/// the highest live enemy count.
/// </summary>
internal void OnCreature (PortEnemy enemy, bool killed) {
if (enemy.isBoss || enemy.isElite) {
return;
}
if (killed) {
p.kills++;
return;
}
PortApp.Loot192Proof proof = p;
int spawns = proof.spawns + 1;
proof.spawns = spawns;
if (spawns == 1) {
p.firstSpawn = app.game.State.combatTimer;
}
p.maxAlive = UnityEngine.Mathf.Max (p.maxAlive, app.game.State.enemies.Count);
}
internal void OnLog (string text, string stackTrace, UnityEngine.LogType type) {
// Only exceptions are counted; errors and warnings are ignored.
if (type == UnityEngine.LogType.Exception) {
p.exceptions++;
}}
/// <summary>
/// Returns a new press routine bound to this session; nothing happens until it is iterated.
/// </summary>
internal System.Collections.IEnumerator Press (string name) {
PortApp.Loot192Session.Loot192PressRoutine iterator = new PortApp.Loot192Session.Loot192PressRoutine (0);
iterator.session = this;
iterator.name = name;
return iterator;
}
/// <summary>
/// Waits for end of frame, then captures to the output path named by frames[index]; that name also
/// serves as the failure message.
/// </summary>
internal System.Collections.IEnumerator CaptureFrame (int index) {
yield return new UnityEngine.WaitForEndOfFrame ();
PortApp.RequireLoot192 (capture.Capture (System.IO.Path.Combine (p.output, p.frames[index])), p.frames[index]);
}
/// <summary>
/// Returns false when there is no overlay or the overlay lacks the camp-walk component.
/// </summary>
internal bool CampWalkArrived () {
if ((UnityEngine.Object)app.overlay != (UnityEngine.Object)null) {
return ((UnityEngine.Component)app.overlay).GetComponent<PortBrisatoCampWalk191> ()?.Arrived ?? false;
}
return false;
}
internal bool IsScreenChildHidden (string name) {
UnityEngine.Transform child = ((UnityEngine.Transform)app.screenRoot).Find (name);
// A missing child returns false, so a true result always means the child exists and is inactive.
return (object)child != null && !child.gameObject.activeSelf;
}
internal System.Collections.IEnumerator RunSteps () {
PortApp.Loot192Session.Loot192StepsRoutine iterator = new PortApp.Loot192Session.Loot192StepsRoutine (0);
iterator.session = this;
return iterator;
}
internal bool NoOverlay () {
// Uses Unity's overloaded equality, so a destroyed overlay also counts as none.
return (UnityEngine.Object)app.overlay == (UnityEngine.Object)null;
}
internal bool SpearInFlight () {
return System.Linq.Enumerable.Any<PortProjectile> ((System.Collections.Generic.IEnumerable<PortProjectile>)app.game.State.projectiles, new System.Func<PortProjectile, bool> ((PortProjectile shot) => {
return shot.special == "brisatoSpear";
}));
}
/// <summary>
/// Unlike SpearInFlight, this requires a spear at least 85 units from the player.
/// </summary>
internal bool SpearThrown () {
return System.Linq.Enumerable.Any<PortProjectile> ((System.Collections.Generic.IEnumerable<PortProjectile>)app.game.State.projectiles, isFarSpear ?? (isFarSpear = new System.Func<PortProjectile, bool> (IsFarSpear)));
}
internal bool IsFarSpear (PortProjectile shot) {
// For example, with the player at (0,0) and the spear at (60,60), the distance is about 84.85,
// which is not yet far.
return shot.special == "brisatoSpear" && UnityEngine.Vector2.Distance (new UnityEngine.Vector2 (app.game.State.player.x, app.game.State.player.y), new UnityEngine.Vector2 (shot.x, shot.y)) >= 85.0f;
}
internal bool HasGroundLoot () {
return ((System.Collections.Generic.IReadOnlyCollection<PortGroundLoot>)app.game.GroundLoot).Count != 0;
}
internal bool LootNodeShown () {
// activeInHierarchy is false if the button or any of its parents is inactive.
return ((UnityEngine.Component)app.nodeButtons["loot-crystal-1"]).gameObject.activeInHierarchy;
}
internal sealed partial class Loot192StepsRoutine : IEnumerator<object>, IEnumerator, System.IDisposable {
private int state;
private object current;
public PortApp.Loot192Session session;
private PortGroundLoot drop;
private int waited;
[System.Diagnostics.DebuggerHiddenAttribute]
public Loot192StepsRoutine (int state) {
this.state = state;
}
[System.Diagnostics.DebuggerHiddenAttribute]
void System.IDisposable.Dispose () {
}}
}
}
}
