// The data half of Theriz94Session (PortApp.Theriz94Run.cs), the earned Theriz94 art session that Theriz94HostRoutine (PortApp.Theriz94Technique205.cs)
// creates: its fields and the handlers and steps Theriz94HostRoutine binds.
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec {
 public sealed partial class PortApp : MonoBehaviour {
  sealed partial class Theriz94Session {
   public PortApp app;
   public Theriz94Proof p;
   public string output;
   public PortGame original;
   public PortGame fixture;
   public string oldScreen;
   public EventSystem es;
   public StandaloneInputModule module;
   public GraphicRaycaster ray;
   public GameObject oldSelection;
   public GameObject holder;
   public GameObject preview;
   public PortLegacyJourney legacy;
   public PortFieldJournal journal;
   public PortFieldTrail trail;
   public PortQaFrameCapture captures;
   /// <summary>
   /// Method handles kept on the session for the steps below to call.
   /// </summary>
   public MethodInfo tick;
   public MethodInfo spawn;
   public MethodInfo damage;
   public WaitForEndOfFrame end;
   public Action<string> notices;
   public Action<string> combat;
   public Action<PortEnemy, bool> creature;
   public bool subscribedResult;

   /// <summary>
   /// Each of these three handlers only forwards to a counting helper with this session's proof p,
   /// so p must be set before they are bound.
   /// </summary>
   internal void OnNotice(string message){ CountTheriz94SaveFailure(p,message); }
   internal void OnCombat(string id){ CountTheriz94BossVictory(p,id); }
   internal void OnCreature(PortEnemy enemy,bool killed){ CountTheriz94BossDefeat(p,enemy,killed); }
   /// <summary>
   /// Each call returns the enumerator that End creates, and the caller has to step it.
   /// </summary>
   internal IEnumerator Run(){ return End(); }
   /// <summary>
   /// Checks the receipt against this session's proof through ApexSourceMatches.
   /// </summary>
   internal bool SourceMatches(ApexSourceReceipt s){ return ApexSourceMatches(p,s); }
  }
 }
}
