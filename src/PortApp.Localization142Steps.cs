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
sealed partial class mb {
internal sealed partial class aad : IEnumerator<object>, IEnumerator, System.IDisposable {
bool System.Collections.IEnumerator.MoveNext () {
bool completed = false;
try {
bool more = Advance ();
completed = true;
return more;
} finally {
// If Advance throws, Dispose runs here so a held language file stream is released; a normal return
// or false leaves the iterator alone.
if (!completed) {
((System.IDisposable)this).Dispose ();
}}
}
bool Advance () {
PortApp.mb session = kcm;
switch (kck) {
case 0: {
kck = -1;
bool missingPaths = !string.IsNullOrEmpty (session.p.output) && session.een.game.ProfileSavePath == session.p.profile && session.een.languageStore142.Missing;
PortApp.adu (missingPaths, "early own missing paths");
// Both settings files must sit directly in the output folder, so the run never touches real user
// settings.
session.p.earlyIsolation = session.p.languagePath == System.IO.Path.Combine (session.p.output, "desktop-language142.json") && session.p.displayPath == System.IO.Path.Combine (session.p.output, "desktop-display119.json");
PortApp.adu (session.p.earlyIsolation, "settings isolation");
return YieldValue (session.eer (), 1);
}
case 1: {
kck = -1;
// CreateNew throws if the display file already exists, so this fixture is only written into a
// fresh output folder.
using (System.IO.FileStream display = new System.IO.FileStream (session.p.displayPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
byte[] fixture = System.Text.Encoding.UTF8.GetBytes ("{\"version\":2,\"preset\":\"window720\"}");
display.Write (fixture, 0, fixture.Length);
}
session.een.displayStore119.Load ();
PortApp.adu (session.een.displayStore119.Status == PortDisplayStoreStatus119.Protected, "ownfuture display fixture protected");
session.ees ("Display options119");
return YieldValue (session.eer (), 2);
}
case 2:
kck = -1;
session.ees ("Language entry142");
return YieldValue (session.eer (), 3);
case 3:
kck = -1;
session.p.protectedDisplayLanguageAccessible = session.een.modalId == "language142";
PortApp.adu (session.p.protectedDisplayLanguageAccessible, "protected display does not block language");
kcq = PortLocalization142.Supported;
kcr = 0;
return NextLanguage (session);
case 4:
kck = -1;
return YieldValue (new UnityEngine.WaitForEndOfFrame (), 5);
case 5: {
kck = -1;
PortApp.adu (session.een.languageDraft142 == kcn.code, "draft selection");
UnityEngine.UI.Button[] options = session.een.overlay.GetComponentsInChildren<UnityEngine.UI.Button> (false).Where (PortApp.dg.bon ?? (PortApp.dg.bon = PortApp.dg.avy.coc)).ToArray ();
// Exactly one option may carry the marker, and it must be the chosen one, shown as its native name
// in brackets, e.g. "[ Deutsch ]".
bool markerShown = options.Count (PortApp.dg.boo ?? (PortApp.dg.boo = PortApp.dg.avy.cod)) == 1 && options.Single<UnityEngine.UI.Button> (kcn.IsOption).GetComponentInChildren<UnityEngine.UI.Text> ().text == "[ " + PortLocalization142.NativeNames[System.Array.IndexOf (PortLocalization142.Supported, kcn.code)] + " ]";
// A draft must change nothing: runtime and store language match the snapshot, and the file is
// either still absent or byte-identical to the bytes read before the option was clicked.
bool unchanged = PortLocalization142.Language == kcs && session.een.languageStore142.Language == kct && (kcu ? !System.IO.File.Exists (session.p.languagePath) : System.IO.File.ReadAllBytes (session.p.languagePath).SequenceEqual (kcv));
// The &= makes one bad sample fail the whole draft check for every later language.
session.p.draftReadonly147 &= markerShown & unchanged;
session.p.draftSamples147++;
PortApp.adu (session.p.draftReadonly147, "visible single draft marker beforeApply without runtime/store/file mutation");
session.ees ("Language apply142");
return YieldValue (session.eer (), 6);
}
case 6:
kck = -1;
session.eeu (kcn.code);
return YieldValue (session.eet ("142-language-" + kcn.code + ".png"), 7);
case 7:
kck = -1;
kcs = null;
kct = null;
kcv = null;
kcn = null;
kcr++;
return NextLanguage (session);
case 8:
kck = -1;
// Cancel must leave runtime language and file bytes as they were and return to the display modal.
session.p.cancelUnchanged = PortLocalization142.Language == kcp && System.IO.File.ReadAllBytes (session.p.languagePath).SequenceEqual (kco) && session.een.modalId == "display119";
PortApp.adu (session.p.cancelUnchanged, "cancel discards draft");
session.ees ("Language entry142");
return YieldValue (session.eer (), 9);
case 9:
kck = -1;
session.ees ("Language option142 fr");
// Opening the language file for read with FileShare.Read keeps the store from writing it, so the
// next apply fails for real; the stream stays open across the yield, and state -3 marks it as
// needing disposal.
kcw = new System.IO.FileStream (session.p.languagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
kck = -3;
session.ees ("Language apply142");
return YieldValue (session.eer (), 10);
case 10: {
// State stays -3 while the lock is held, so a Dispose at this point still closes the stream.
kck = -3;
// The failed commit must keep the prior language and file bytes while the store reports a problem.
session.p.failedCommitUnchanged = PortLocalization142.Language == kcp && System.IO.File.ReadAllBytes (session.p.languagePath).SequenceEqual (kco) && !string.IsNullOrEmpty (session.een.languageStore142.Problem);
// A failure only counts as the forced one if it happened in the Replace step with a recorded
// exception type and a nonzero HRESULT.
bool intentional = session.een.languageStore142.LastCommitOperation == "Replace" && !string.IsNullOrEmpty (session.een.languageStore142.LastCommitExceptionType) && session.een.languageStore142.LastCommitHResult != 0;
PortApp.Localization147LanguageFailure failure = new PortApp.Localization147LanguageFailure ();
failure.desired = "fr";
failure.priorStore = session.een.languageStore142.Language;
failure.priorRuntime = PortLocalization142.Language;
failure.phase = session.een.languageStore142.LastCommitOperation;
failure.exceptionType = session.een.languageStore142.LastCommitExceptionType;
failure.hresult = session.een.languageStore142.LastCommitHResult;
failure.rawMessage = session.een.languageStore142.Problem;
failure.intentional = intentional;
session.p.languageFailures147.Add (failure);
PortLocalizedText142 status = session.een.languageStatus142 as PortLocalizedText142;
// The status is compared by its German source string, so the check holds whichever language is
// currently shown.
session.p.actionableError147 = status?.Source142 == "Auswahl nicht gespeichert. Deine bisherige Sprache bleibt erhalten. Erneut Übernehmen oder Abbrechen.";
// A success notice from the last good apply must be gone, inactive or showing other text.
session.p.oldSuccessHidden147 = session.een.notice == null || !session.een.notice.gameObject.activeSelf || (session.een.notice as PortLocalizedText142)?.Source142 != "Sprache gespeichert.";
PortApp.adu (intentional && session.p.failedCommitUnchanged && session.p.actionableError147 && session.p.oldSuccessHidden147, "real own settings write failure with actionable localized status and no stale own success");
// The lock is released before the retry apply below, otherwise the retry would fail the same way.
kcx ();
kcw = null;
session.ees ("Language apply142");
return YieldValue (session.eer (), 11);
}
case 11:
kck = -1;
session.eeu ("fr");
// The retry of "fr" is recorded only after eeu has checked it.
session.p.retryCommitted = true;
session.ees ("Language option142 de");
session.ees ("Language apply142");
return YieldValue (session.eer (), 12);
case 12:
kck = -1;
session.eeu ("de");
session.ees ("Language cancel142");
return YieldValue (session.eer (), 13);
case 13:
kck = -1;
return YieldValue (session.eet ("142-12-settings.png"), 14);
case 14:
kck = -1;
session.ees ("Display return119");
return YieldValue (session.eer (), 15);
case 15:
kck = -1;
session.p.normalUpdates = session.een.enabled && session.een.game.enabled;
PortApp.adu (session.p.geometryMatched, "all visible menu geometry");
return false;
default:
return false;
}
}
/// <summary>
/// Walks the supported languages one by one, snapshotting state before each option click. After the
/// last one it stores the baseline for the cancel and failure checks, then drafts "nl" and cancels
/// it.
/// </summary>
bool NextLanguage (PortApp.mb session) {
if (kcr < kcq.Length) {
kcn = new PortApp.md ();
kcn.code = kcq[kcr];
kcs = PortLocalization142.Language;
kct = session.een.languageStore142.Language;
kcu = !System.IO.File.Exists (session.p.languagePath);
// No snapshot is taken when the file is absent; check 75 then requires that it is still absent.
kcv = kcu ? null : System.IO.File.ReadAllBytes (session.p.languagePath);
session.ees ("Language option142 " + kcn.code);
return YieldValue (session.eer (), 4);
}
kcq = null;
// From here on the language file must exist, or ReadAllBytes throws.
kco = System.IO.File.ReadAllBytes (session.p.languagePath);
kcp = PortLocalization142.Language;
session.ees ("Language option142 nl");
session.ees ("Language cancel142");
return YieldValue (session.eer (), 8);
}
/// <summary>
/// Stores the value to yield and the state to resume in; always returns true so MoveNext reports
/// more work.
/// </summary>
bool YieldValue (object value, int nextState) {
kcl = value;
kck = nextState;
return true;
}
/// <summary>
/// Marks the iterator finished and closes the lock stream if one was opened.
/// </summary>
void kcx () {
kck = -1;
if ((object)kcw != null) {
((System.IDisposable)kcw).Dispose ();
}}
object System.Collections.Generic.IEnumerator<object>.Current {
[System.Diagnostics.DebuggerHiddenAttribute]
get {
return kcl;
}}
[System.Diagnostics.DebuggerHiddenAttribute]
void System.Collections.IEnumerator.Reset () {
throw new System.NotSupportedException ();
}
object System.Collections.IEnumerator.Current {
[System.Diagnostics.DebuggerHiddenAttribute]
get {
return kcl;
}}
}
internal sealed class aae : IEnumerator<object>, IEnumerator, System.IDisposable {
private int state;
private object current;
public PortApp.mb kda;
public string @file;
[System.Diagnostics.DebuggerHiddenAttribute]
public aae (int state) {
this.state = state;
}
[System.Diagnostics.DebuggerHiddenAttribute]
void System.IDisposable.Dispose () {
}
/// <summary>
/// Waits for the screen to settle, then for end of frame so the layout and the capture match what
/// is drawn.
/// </summary>
bool System.Collections.IEnumerator.MoveNext () {
PortApp.mb session = kda;
switch (state) {
case 0:
state = -1;
current = session.eer ();
state = 1;
return true;
case 1:
state = -1;
current = new UnityEngine.WaitForEndOfFrame ();
state = 2;
return true;
case 2: {
state = -1;
// Forces a layout pass so preferred sizes and corners reflect this frame.
UnityEngine.Canvas.ForceUpdateCanvases ();
PortApp.Localization142Frame frame = new PortApp.Localization142Frame ();
frame.@file = @file;
frame.language = PortLocalization142.Language;
frame.modal = session.een.modalId;
frame.screen = session.een.currentScreen;
frame.frame = UnityEngine.Time.frameCount;
// Inspects the modal overlay if one is open, else the screen root; only active texts are included.
UnityEngine.RectTransform root = session.een.overlay != null ? session.een.overlay : session.een.screenRoot;
foreach (UnityEngine.UI.Text text in root.GetComponentsInChildren<UnityEngine.UI.Text> (false)) {
UnityEngine.RectTransform rect = text.rectTransform;
UnityEngine.Vector3[] corners = new UnityEngine.Vector3[4];
rect.GetWorldCorners (corners);
bool inside = corners.All (PortApp.dg.bol ?? (PortApp.dg.bol = PortApp.dg.avy.coa));
// One unit of slack allows for rounding. When wrapping is on, the width check is skipped, since
// the text wraps to fit.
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
geometry.fontPixels = text.fontSize * session.een.canvas.scaleFactor;
geometry.inside = inside;
geometry.fits = fits;
frame.geometry.Add (geometry);
// One text outside its bounds or overflowing fails geometry for the whole run; this is asserted at
// the end of the main sequence.
session.p.geometryMatched &= inside & fits;
foreach (char glyph in text.text.Where (PortApp.dg.bom ?? (PortApp.dg.bom = PortApp.dg.avy.cob))) {
// Each matched character must exist in the text's own font; a null font counts as not rendered.
bool rendered = text.font != null && text.font.HasCharacter (glyph);
PortApp.adu (rendered, "rendered CJK glyph " + ((int)glyph).ToString ("X4") + "/" + text.name);
}
}
session.p.frames.Add (frame);
PortApp.adu (session.captures.Capture (System.IO.Path.Combine (session.p.output, @file)), "PNG requested");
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
sealed class md {
public string code;
public md () {

}
internal bool IsOption (UnityEngine.UI.Button button) {
return button.name == "Language option142 " + code;
}
}
sealed partial class me {
public PortApp.Loot192Proof p;
public PortApp eey;
public UnityEngine.EventSystems.EventSystem es;
public PortQaFrameCapture capture;
public System.Func<PortProjectile, bool> eez;
public me () {

}
internal void efa (string text) {
// Counts only messages with this exact ordinal prefix.
if (text.StartsWith ("Save failed: ", System.StringComparison.Ordinal)) {
p.saveFailures++;
}}
/// <summary>
/// Bosses and elites are left out of the counts. Kills return early, so a kill never counts as a
/// spawn.
/// </summary>
internal void efb (PortEnemy enemy, bool killed) {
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
// The combat timer is recorded only for the first spawn.
if (spawns == 1) {
p.firstSpawn = eey.game.State.combatTimer;
}
// Tracks the highest enemy count seen at any spawn.
p.maxAlive = UnityEngine.Mathf.Max (p.maxAlive, eey.game.State.enemies.Count);
}
internal void efc (string text, string stackTrace, UnityEngine.LogType type) {
if (type == UnityEngine.LogType.Exception) {
p.exceptions++;
}}
internal System.Collections.IEnumerator efd (string name) {
PortApp.me.aah iterator = new PortApp.me.aah (0);
iterator.kdm = this;
iterator.name = name;
return iterator;
}
internal System.Collections.IEnumerator efe (int index) {
yield return new UnityEngine.WaitForEndOfFrame ();
PortApp.RequireLoot192 (capture.Capture (System.IO.Path.Combine (p.output, p.frames[index])), p.frames[index]);
}
internal bool eff () {
if ((UnityEngine.Object)eey.overlay != (UnityEngine.Object)null) {
return ((UnityEngine.Component)eey.overlay).GetComponent<PortBrisatoCampWalk191> ()?.Arrived ?? false;
}
return false;
}
internal bool efg (string name) {
UnityEngine.Transform child = ((UnityEngine.Transform)eey.screenRoot).Find (name);
// True only when the child exists and is inactive; a missing child gives false.
return (object)child != null && !child.gameObject.activeSelf;
}
internal System.Collections.IEnumerator efh () {
PortApp.me.aag iterator = new PortApp.me.aag (0);
iterator.kdh = this;
return iterator;
}
internal bool efi () {
return (UnityEngine.Object)eey.overlay == (UnityEngine.Object)null;
}
internal bool efj () {
return System.Linq.Enumerable.Any<PortProjectile> ((System.Collections.Generic.IEnumerable<PortProjectile>)eey.game.State.projectiles, new System.Func<PortProjectile, bool> ((PortProjectile shot) => {
return shot.special == "brisatoSpear";
}));
}
internal bool efk () {
return System.Linq.Enumerable.Any<PortProjectile> ((System.Collections.Generic.IEnumerable<PortProjectile>)eey.game.State.projectiles, eez ?? (eez = new System.Func<PortProjectile, bool> (efl)));
}
internal bool efl (PortProjectile shot) {
// The spear counts only once it is at least 85 units from the player.
return shot.special == "brisatoSpear" && UnityEngine.Vector2.Distance (new UnityEngine.Vector2 (eey.game.State.player.x, eey.game.State.player.y), new UnityEngine.Vector2 (shot.x, shot.y)) >= 85.0f;
}
internal bool efm () {
return ((System.Collections.Generic.IReadOnlyCollection<PortGroundLoot>)eey.game.GroundLoot).Count != 0;
}
/// <summary>
/// Indexing throws if "loot-crystal-1" is not in nodeButtons.
/// </summary>
internal bool efn () {
return ((UnityEngine.Component)eey.nodeButtons["loot-crystal-1"]).gameObject.activeInHierarchy;
}
internal sealed partial class aag : IEnumerator<object>, IEnumerator, System.IDisposable {
private int kdf;
private object kdg;
public PortApp.me kdh;
private PortGroundLoot kdi;
private int kdj;
[System.Diagnostics.DebuggerHiddenAttribute]
public aag (int state) {
kdf = state;
}
[System.Diagnostics.DebuggerHiddenAttribute]
void System.IDisposable.Dispose () {
}}
}
}
}
