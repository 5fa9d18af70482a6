// The helpers that RunTechniqueProof205 (PortApp.Technique205Matrix.cs), the technique matrix body of the closure
// Technique205Run, calls: waiting on a condition, capturing a frame, clicking the combat canvas and the two
// predicates it counts and checks with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec{
public sealed partial class PortApp:MonoBehaviour{sealed partial class Technique205Run{
/// <summary>
/// Waits frame by frame until the condition holds; after the given seconds of real time the run
/// fails with the reason.
/// </summary>
IEnumerator Await(Func<bool> condition,float seconds,string reason){float until=Time.realtimeSinceStartup+seconds;while(!condition()){RequireWeapon193(Time.realtimeSinceStartup<until,reason);yield return null;}}
/// <summary>
/// Queues a native capture of the next rendered frame into the proof output.
/// </summary>
IEnumerator Capture(string file){Canvas.ForceUpdateCanvases();yield return new WaitForEndOfFrame();RequireWeapon193(capture.Capture(Path.Combine(proof.output,file)),"205 async capture "+file+": "+capture.Error);}
/// <summary>
/// Clicks the combat canvas at a point in combat coordinates through the action the combat view
/// hands its clicks to; the view itself lays out only in LateUpdate, after a hunt started this frame.
/// </summary>
void Click(float x,float y)=>cxe.CombatCanvasAction(x,y);
static bool IsQaArgument(string argument)=>argument=="-portTechnique205";
static bool LabelFits(Text text)=>text.preferredHeight<=text.rectTransform.rect.height+1f;
}}}
