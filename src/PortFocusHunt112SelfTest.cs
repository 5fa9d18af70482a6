/*
 * Runs an acceptance self-test for a focus combat mode of PortGame, driving real game components
 * directly and through reflection, and writes a JSON report. Run hashes the listed source files
 * and the existing brisato-* saves, then Session.Run executes eighteen named phases in order. Each
 * phase builds throwaway Fixture objects whose saves live under the run's output folder. Session
 * owns the Report and counts every Check, and the first failing check throws, stops later phases
 * and is recorded. Afterwards Run confirms every fixture GameObject was destroyed and the normal
 * saves are byte-identical, writes the report, and throws unless all of that held.
 */
namespace AlbeTec
{
    /// <summary>
    /// Static entry point with stateless helpers; all per-run state lives in a Session instance
    /// created by Run.
    /// </summary>
    public static class PortFocusHunt112SelfTest
    {
        /// <summary>
        /// Instance-only flag sets, so reflection lookups through these constants never match
        /// static members.
        /// </summary>
        private const System.Reflection.BindingFlags Public = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
        private const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        /// <summary>
        /// Takes the folder after -portFocusTestOutput when that flag exists and is not the last
        /// argument; otherwise it falls back to ../Logs/PortFocusHunt112 resolved against the
        /// current working directory.
        /// </summary>
        public static void RunStandalone112() { var a=System.Environment.GetCommandLineArgs(); int i=System.Array.IndexOf(a,"-portFocusTestOutput"); Run(i>=0&&i+1<a.Length ? a[i+1] : System.IO.Path.GetFullPath("../Logs/PortFocusHunt112")); }
        /// <summary>
        /// Each run writes into a fresh subfolder named by UTC timestamp plus a GUID, so repeated
        /// runs never overwrite one another's reports or fixture profiles.
        /// </summary>
        public static void Run(string directory)
        { string root=System.IO.Path.GetFullPath(directory), output=System.IO.Path.Combine(root,System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+System.Guid.NewGuid().ToString("N")); System.IO.Directory.CreateDirectory(output); var session=new Session(output); System.Exception error=null;
            // Source hashes only document which code was exercised; a missing file is recorded as
            // "absent" by Hash rather than failing here.
            foreach(string name in new[]{"PortFocusHunt112SelfTest.cs","PortFocusHunt112SelfTest.cs.meta","PortGame.FocusHunt112.cs","PortGame.Combat.cs","PortGame.cs","PortJourneyAccess.cs"}) { string path=System.IO.Path.Combine(UnityEngine.Application.dataPath,"Scripts/Core",name); session.report.sources.Add(new Source{path=path,sha256=Hash(path)}); }
            // Baseline snapshot of the real saves, taken before any fixture exists, so the finally
            // block can prove the test left them untouched.
            foreach(string path in NormalPaths()) session.report.normalSaves.Add(new Source{path=path,sha256=Hash(path)});
            // Exceptions are unwrapped by Cause so the report shows the failing Check or game
            // exception, not the reflection wrapper.
            try { session.Run(); session.report.completed=true; }
            catch(System.Exception e) { error=Cause(e); session.report.completed=false; session.report.error=error.ToString(); }
            finally { session.report.objectsDestroyed=session.report.fixtureObjects==session.report.fixtureObjectsDestroyed;
                // Saves count as unchanged only if the same set of brisato-* files still exists and
                // each keeps its starting hash. A file that was added, removed or rewritten fails
                // the run, even when every phase passed.
                var now=NormalPaths(); session.report.normalSavesUnchanged=now.Length==session.report.normalSaves.Count && System.Linq.Enumerable.All(session.report.normalSaves,f=>System.Linq.Enumerable.Contains(now,f.path)&&Hash(f.path)==f.sha256);
                // The report is written in finally, so a failed run still leaves its JSON with the
                // partial phase list and error text.
                System.IO.File.WriteAllText(System.IO.Path.Combine(output,"focus-hunt112-selftest.json"),UnityEngine.JsonUtility.ToJson(session.report,true)); }
            // Any of the four conditions fails the run; the original exception, when present,
            // becomes the inner exception.
            if(error!=null||!session.report.completed||!session.report.objectsDestroyed||!session.report.normalSavesUnchanged) throw new System.InvalidOperationException("PORT_FOCUS112_TEST_FAILED: "+session.report.error+" report="+output,error);
            UnityEngine.Debug.Log("PORT_FOCUS112_SELFTEST_OK: phases="+session.report.passedPhases+" assertions="+session.report.assertions+" report="+output);
        }
        /// <summary>
        /// Params form for call sites; ApiArgs takes the array directly so callers can read back
        /// out-parameter values that reflection writes into it.
        /// </summary>
        private static object Api(PortGame game,string name,params object[] args)=>ApiArgs(game,name,args);
        /// <summary>
        /// Picks the one public instance method with this name and argument count; Single throws if
        /// none or several match, which keeps the overload used unambiguous.
        /// </summary>
        private static object ApiArgs(PortGame game,string name,object[] args)=>System.Linq.Enumerable.Single(typeof(PortGame).GetMethods(Public),m=>m.Name==name&&m.GetParameters().Length==args.Length).Invoke(game,args);
        /// <summary>
        /// Reads a public instance property; a missing property throws here, which phase 01 guards
        /// against by checking existence first.
        /// </summary>
        private static object Get(PortGame game,string name)=>typeof(PortGame).GetProperty(name,Public).GetValue(game);
        /// <summary>
        /// Calls a non-public instance method on the game; overloads are not disambiguated, so the
        /// name must be unique among private members.
        /// </summary>
        private static object Invoke(PortGame game,string name,params object[] args)=>typeof(PortGame).GetMethod(name,Private).Invoke(game,args);
        /// <summary>
        /// Recursively strips nested TargetInvocationException layers until reaching the first
        /// non-wrapper exception, or a wrapper with no inner exception.
        /// </summary>
        private static System.Exception Cause(System.Exception e)=>e is System.Reflection.TargetInvocationException && e.InnerException!=null ? Cause(e.InnerException) : e;
        /// <summary>
        /// Upsert by id: sets the first matching row's level, or appends a new row when the id is
        /// absent. Setting level 0 keeps the row but marks it unowned.
        /// </summary>
        private static void Set(System.Collections.Generic.List<PortLevel> list,string id,int level) { var row=System.Linq.Enumerable.FirstOrDefault(list,x=>x.id==id); if(row==null) { list.Add(new PortLevel(id,level)); return; } row.level=level; }
        /// <summary>
        /// Order-sensitive fingerprint such as "sword:2|bow:3"; reordering rows or changing any
        /// level changes the string.
        /// </summary>
        private static string Levels(System.Collections.Generic.List<PortLevel> list)=>string.Join("|",System.Linq.Enumerable.Select(list,x=>x.id+":"+x.level));
        /// <summary>
        /// Reads PortLegacyJourney's private saved field so tests can alter chronicle selections in
        /// memory without writing files.
        /// </summary>
        private static PortLegacyJourneySave Saved(PortLegacyJourney legacy)=>(PortLegacyJourneySave)typeof(PortLegacyJourney).GetField("saved",Private).GetValue(legacy);
        /// <summary>
        /// Counts set bits: 31 gives 5 and (1&lt;&lt;20)-1 gives 20, which is how the fixture
        /// derives victories from the cleared-stage mask.
        /// </summary>
        private static int Count(int mask) { int count=0; for(;mask!=0;mask>>=1) count+=mask&1; return count; }
        /// <summary>
        /// Maps the current class to its fixed class weapon; any other class, including empty,
        /// yields null and adds nothing in Expected.
        /// </summary>
        private static string Fixed(PortGame g) { if(g.State.currentClass=="warrior") return "battleAxe"; if(g.State.currentClass=="mage") return "arcaneStaff"; if(g.State.currentClass=="ranger") return "hunterBow"; return null; }
        /// <summary>
        /// Mirrors the expected per-weapon curve. With baseDamage 10 at level 3, a ground-loot
        /// non-sword weapon gives 10*(3*0.55+0.9)=25.5, otherwise 10*3=30. Level 0 always gives 0.
        /// </summary>
        private static float ExpectedWeaponBasis(PortGame g,PortDef d) { int level=g.Level(d.id); return d.baseDamage*(g.UsesGroundLoot&&d.category=="weapon"&&d.id!="sword"&&level>2 ? level*0.55f+0.9f : level); }
        /// <summary>
        /// Expected focus damage is toolDamage times selected basis over whole-catalog basis, each
        /// floored at 20. For example, selected 10 and all 100 give toolDamage*20/100. Unowned
        /// weapons add 0 to both sums, and the fixed class weapon is always added to the selected
        /// side.
        /// </summary>
        private static float Expected(PortGame g,string[] ids) { float all=System.Linq.Enumerable.Sum(System.Linq.Enumerable.Concat(PortCatalog.Weapons,PortCatalog.ClassWeapons),d=>ExpectedWeaponBasis(g,d)); string fixedId=Fixed(g); float selected=System.Linq.Enumerable.Sum(ids,id=>ExpectedWeaponBasis(g,PortCatalog.Find(id)))+(fixedId!=null?ExpectedWeaponBasis(g,PortCatalog.Find(fixedId)):0f); return g.State.toolDamage*UnityEngine.Mathf.Max(20f,selected)/UnityEngine.Mathf.Max(20f,all); }
        /// <summary>
        /// Replaces all enemies with one stationary 5000-health tank 70 units right of the player,
        /// so damage deltas can be measured without other targets interfering.
        /// </summary>
        private static PortEnemy Target(PortGame g) { var enemy=new PortEnemy{id="controlled-target",type="tank",health=5000f,maxHealth=5000f,x=g.State.player.x+70f,y=g.State.player.y,radius=10f,speed=0f}; g.State.enemies.Clear(); g.State.enemies.Add(enemy); return enemy; }
        /// <summary>
        /// Returns the brisato-* files in ordinal order, or an empty array when the data folder
        /// does not exist, so two calls can be compared element by element.
        /// </summary>
        private static string[] NormalPaths() { return System.IO.Directory.Exists(UnityEngine.Application.persistentDataPath)?System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.IO.Directory.GetFiles(UnityEngine.Application.persistentDataPath,"brisato-*"),x=>x,System.StringComparer.Ordinal)):System.Array.Empty<string>(); }
        /// <summary>
        /// Fingerprints every file in the profile's folder whose name starts with the profile's
        /// file name. This covers the profile, its .chronicle.json and any sibling such as a
        /// .foreign save, so any write or creation among them changes the string.
        /// </summary>
        private static string Family(string path) { return string.Join("|",System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(path),System.IO.Path.GetFileName(path)+"*"),x=>x,System.StringComparer.Ordinal),x=>System.IO.Path.GetFileName(x)+":"+Hash(x))); }
        /// <summary>
        /// Uppercase hex SHA-256 of the file contents, or "absent" when the file does not exist, so
        /// a deleted file and a changed file both alter comparisons.
        /// </summary>
        private static string Hash(string path) { if(!System.IO.File.Exists(path)) return "absent"; using(var s=System.Security.Cryptography.SHA256.Create()) return System.BitConverter.ToString(s.ComputeHash(System.IO.File.ReadAllBytes(path))).Replace("-",""); }
        /// <summary>
        /// Finds the first private or public method declaration with this name and returns its text
        /// from the first '{' to the matching '}'. Depth counts raw brace characters, and a missing
        /// declaration or unbalanced braces throws.
        /// </summary>
        private static string MethodBody(string text,string name)
        { var m=System.Text.RegularExpressions.Regex.Match(text,"(?:private|public)\\s+\\w+\\s+"+name+"\\s*\\("); int start=m.Index; if(!m.Success) throw new System.InvalidOperationException("Missing consumer source "+name); int open=text.IndexOf('{',start); int depth=0; for(int i=open;i<text.Length;i++){if(text[i]=='{')depth++; if(text[i]=='}'&&--depth==0) return text.Substring(open,i-open+1);} throw new System.InvalidOperationException("Unclosed consumer source "+name); }
        /// <summary>
        /// One entry per phase; error holds the unwrapped exception text when the phase failed.
        /// </summary>
        [System.Serializable] private sealed class Phase { public string name; public bool passed; public int assertions; public string error=""; }
        [System.Serializable] private sealed class Source { public string path; public string sha256; }
        /// <summary>
        /// Serialized by JsonUtility, so only these public fields appear in the report; version and
        /// policy are fixed values written with every report.
        /// </summary>
        [System.Serializable] private sealed class Report { public int assertions, fixtureObjects, fixtureObjectsDestroyed, passedPhases; public string utc, output; public bool completed, normalSavesUnchanged, objectsDestroyed; public int version=112; public string policy="New-feature acceptance test, not reproduction of an old bug. Isolated GUID families use explicitly controlled ownership/Stage5/combat/damage fixtures. No normal save or earned107/111 source is imported or mutated. All native calls under test use the regular Core implementation; reflected private hooks are controlled Core fixtures, never a natural-play claim. No new reward/schema expected."; public string error=""; public System.Collections.Generic.List<Phase> phases=new System.Collections.Generic.List<Phase>(); public System.Collections.Generic.List<Source> sources=new System.Collections.Generic.List<Source>(), normalSaves=new System.Collections.Generic.List<Source>(); public System.Collections.Generic.List<string> fixtureProfiles=new System.Collections.Generic.List<string>(); }
        /// <summary>
        /// Builds one isolated game profile and tracks its lifetime in the report; use it with
        /// using so Dispose always runs and the destroyed count can match the created count.
        /// </summary>
        private sealed class Fixture : System.IDisposable
        {
            public readonly UnityEngine.GameObject holder; public readonly PortGame game; public readonly PortLegacyJourney legacy; public readonly string profile; private readonly Session session;
            /// <summary>
            /// choices adds the combatChoices prestige upgrade so focus starts go through a pending
            /// buff choice; mask becomes the chronicle's cleared-stage bits, with 31 meaning five
            /// cleared stages.
            /// </summary>
            public Fixture(Session s,bool choices=false,int mask=31)
            {
                // The component is disabled so Unity does not call its per-frame methods during
                // the test, and SavePathOverride points every save into the output folder instead
                // of the real save location.
                session=s; profile=System.IO.Path.Combine(s.report.output,"fixture-"+System.Guid.NewGuid().ToString("N")+".json"); holder=new UnityEngine.GameObject("Focus112 controlled Core fixture"); s.report.fixtureObjects++; game=holder.AddComponent<PortGame>(); game.enabled=false; game.SavePathOverride=profile; game.OriginalCanvasWidth=1107f; game.OriginalCanvasHeight=656f;
                // Starts a native Journey, then overwrites the state with a fixed, well-stocked
                // loadout. Normal weapons get levels cycling 2, 3, 1 (1+offset%3 with offset
                // starting at 1), while class weapons and allies get level 1.
                s.Check(game.StartJourney(),"native fresh isolated Journey"); var state=game.State; state.journeyIntroVersion=2; state.playerLevel=20; state.maxStageUnlocked=25; state.currentStageLevel=5; state.currentClass="warrior"; state.coins=100000; state.bossTokens=1000; state.prestigePoints=100; state.totalPrestigeEarned=5; state.achievementStats.prestigeCount=1; state.weaponUpgrades.Clear(); int offset=1; foreach(var d in PortCatalog.Weapons) state.weaponUpgrades.Add(new PortLevel(d.id,1+offset++%3)); foreach(var d in PortCatalog.ClassWeapons) state.weaponUpgrades.Add(new PortLevel(d.id,1)); state.allyUpgrades.Clear(); foreach(var d in PortCatalog.Allies) state.allyUpgrades.Add(new PortLevel(d.id,1)); state.achievementStats.alliesRecruited=12; state.weaponUpgrades.Add(new PortLevel("flameTower",1)); state.normalUpgrades.Add(new PortLevel("damageBoost1",1)); state.classSkills.Add(new PortLevel("heavySwing",1)); state.classSkills.Add(new PortLevel("arcanePower",1)); state.prestigeUpgrades.Add(new PortLevel("prestigeDamage1",1)); if(choices) state.prestigeUpgrades.Add(new PortLevel("combatChoices",1));
                // Gives each of these three skills level 1 and marks it unlocked so the
                // skill-based phases can use them.
                foreach(string id in new[]{"focusShot","freezeSkill","meteor"}) { PortFocusHunt112SelfTest.Set(state.skillLevels,id,1); PortFocusHunt112SelfTest.Set(state.unlockedSkills,id,1); }
                // ApplyUpgrades recomputes derived stats such as toolDamage before the first save.
                // The chronicle file is then written with one GUID receipt per cleared stage, so
                // victories always equals the bit count of mask.
                PortFocusHunt112SelfTest.Invoke(game,"ApplyUpgrades"); s.Check(game.TrySave(),"native controlled ownership checkpoint"); var save=new PortLegacyJourneySave{clearedStageMask=mask,victories=PortFocusHunt112SelfTest.Count(mask)}; for(int i=0;i<save.victories;i++) save.victoryReceipts.Add(System.Guid.NewGuid().ToString("N")); System.IO.File.WriteAllText(profile+".chronicle.json",UnityEngine.JsonUtility.ToJson(save));
                // The legacy journey is created only after its chronicle file exists, so Load
                // reads the controlled mask immediately.
                legacy=new PortLegacyJourney(game,null); game.LegacyJourney=legacy; legacy.Load(); s.report.fixtureProfiles.Add(profile);
            }
            /// <summary>
            /// Unity's overloaded == reports a destroyed object as null, so the counter increments
            /// only when DestroyImmediate actually removed the holder.
            /// </summary>
            public void Dispose() { legacy?.Dispose(); UnityEngine.Object.DestroyImmediate(holder); if(holder==null) session.report.fixtureObjectsDestroyed++; }
        }
        /// <summary>
        /// Snapshot of the owned progression lists, used to prove that focus operations never
        /// replace, reorder or relevel them.
        /// </summary>
        private sealed class Owned
        {
            private readonly PortState state; private readonly System.Collections.Generic.List<PortLevel>[] lists; private readonly PortLevel[][] rows; private readonly string[] json; private readonly float tool;
            /// <summary>
            /// Keeps three views of each list: the list instance, its element array and its
            /// id:level string. These catch replacement, element swaps and level edits
            /// respectively. toolDamage is captured as well.
            /// </summary>
            public Owned(PortGame game){state=game.State;lists=new[]{state.weaponUpgrades,state.allyUpgrades,state.normalUpgrades,state.classSkills,state.prestigeUpgrades,state.unlockedSkills,state.skillLevels,state.towerUpgrades};rows=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(lists,l=>l.ToArray()));json=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(lists,PortFocusHunt112SelfTest.Levels));tool=state.toolDamage;}
            /// <summary>
            /// Re-reads the lists from the live State in the same eight-list order as the
            /// constructor. toolUnchanged=false skips only the scalar comparison.
            /// </summary>
            public void Check(Session s,PortGame game,bool toolUnchanged=true){ s.Check(ReferenceEquals(state,game.State),"same owned State"); var current=new[]{state.weaponUpgrades,state.allyUpgrades,state.normalUpgrades,state.classSkills,state.prestigeUpgrades,state.unlockedSkills,state.skillLevels,state.towerUpgrades}; for(int i=0;i<lists.Length;i++){s.Check(ReferenceEquals(lists[i],current[i])&&System.Linq.Enumerable.SequenceEqual(rows[i],current[i])&&json[i]==PortFocusHunt112SelfTest.Levels(current[i]),"owned list/row/order/level invariant "+i);} if(toolUnchanged) s.Check(tool==state.toolDamage,"unreduced native State.toolDamage"); }
        }
        private sealed class Session
        {
            /// <summary>
            /// current is non-null only inside Phase, so Checks made outside a phase count toward
            /// the report total only.
            /// </summary>
            public readonly Report report; private Phase current;
            public Session(string output){report=new Report{utc=System.DateTime.UtcNow.ToString("O"),output=output};}
            /// <summary>
            /// The assertion is counted before it can throw, so the failing Check is included in
            /// the totals.
            /// </summary>
            public void Check(bool value,string message){report.assertions++; if(current!=null) current.assertions++; if(!value) throw new System.InvalidOperationException("PORT_FOCUS112_TEST_FAILED: "+message);}            
            /// <summary>
            /// Tolerance is the larger of 0.001 and 2e-5 of the expected value; expected 5000
            /// allows 0.1. NaN and infinity always fail.
            /// </summary>
            public void Near(float actual,float expected,string message){Check(!float.IsNaN(actual)&&!float.IsInfinity(actual)&&UnityEngine.Mathf.Abs(actual-expected)<=UnityEngine.Mathf.Max(0.001f,UnityEngine.Mathf.Abs(expected)*2e-5f),message+" actual="+actual+" expected="+expected);}  
            /// <summary>
            /// On failure the unwrapped cause is stored and the exception is rethrown, so Run stops
            /// at the first failing phase. passedPhases counts only completed bodies.
            /// </summary>
            public void Phase(string name,System.Action body){current=new Phase{name=name};report.phases.Add(current);try{body();current.passed=true;report.passedPhases++;}catch(System.Exception e){current.error=PortFocusHunt112SelfTest.Cause(e).ToString();throw;}finally{current=null;}}
            public bool Bool(PortGame game,string name)=>System.Convert.ToBoolean(PortFocusHunt112SelfTest.Get(game,name));
            /// <summary>
            /// Can and Start pass ids and ally as two separate objects, matching the two-parameter
            /// public methods checked in phase 01.
            /// </summary>
            public bool Can(PortGame game,string[] ids,string ally=null)=>System.Convert.ToBoolean(PortFocusHunt112SelfTest.Api(game,"CanStartFocus112",(object)ids,(object)ally));
            public bool Start(PortGame game,string[] ids,string ally=null)=>System.Convert.ToBoolean(PortFocusHunt112SelfTest.Api(game,"StartFocusCombat112",(object)ids,(object)ally));
            public float Damage(PortGame game)=>System.Convert.ToSingle(PortFocusHunt112SelfTest.Get(game,"CombatToolDamage112"));
            /// <summary>
            /// Because &amp;&amp; short-circuits, Start is called only when Can already refused.
            /// The State JSON and profile file family must both be identical afterwards, so a
            /// rejection that writes anything fails.
            /// </summary>
            public void Rejected(Fixture f,string[] ids,string ally=null){var before=UnityEngine.JsonUtility.ToJson(f.game.State);var filesBefore=PortFocusHunt112SelfTest.Family(f.profile);Check(!Can(f.game,ids,ally)&&!Start(f.game,ids,ally),"invalid focus rejected");Check(before==UnityEngine.JsonUtility.ToJson(f.game.State)&&filesBefore==PortFocusHunt112SelfTest.Family(f.profile),"rejection has no State/file mutation");}
            /// <summary>
            /// Normal combat baseline: starts ordinary combat and checks that every owned weapon
            /// and ally materializes in catalog order with one tower and the unscaled toolDamage.
            /// </summary>
            public void OffRoster(PortGame g)
            {
                // Level>0 filters out unowned catalog entries, so orbitals and allies must match
                // the owned set exactly and in catalog order.
                Check(g.StartCombat()&&g.State.inCombat,"normal Off combat"); Check(!Bool(g,"FocusHuntActive112")&&!Bool(g,"PendingFocus112"),"normal start owns no focus context"); Check(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(g.State.orbitals,o=>o.weaponId),System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Concat(PortCatalog.Weapons,PortCatalog.ClassWeapons),d=>g.Level(d.id)>0),d=>d.id)),"Off materializes all owned normal and all three class weapons"); Check(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(g.State.allies,a=>a.id),System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(PortCatalog.Allies,d=>g.Level(d.id)>0),d=>d.id))&&g.State.towers.Count==1,"Off all allies and owned tower"); Near(Damage(g),g.State.toolDamage,"Off damage exact normal scalar");
            }
            /// <summary>
            /// Phases run in this fixed order and each builds its own fixtures, so a phase does not
            /// depend on state left by an earlier one.
            /// </summary>
            public void Run()
            {
                // Checks by reflection that the focus API exists with the expected parameter
                // counts before later phases call it through Single, which would otherwise throw a
                // less direct error.
                Phase("01-public-api-contract-new-feature",()=>{ foreach(string p in new[]{"FocusUnlocked112","FocusStartProblem112","PendingFocus112","FocusHuntActive112","CombatToolDamage112","RunningWeaponIds112","RunningAllyId112","RunningClassWeaponId112","FocusRunId112"}) Check(typeof(PortGame).GetProperty(p,Public)!=null,"required public property "+p); foreach(var pair in new[]{System.Tuple.Create("CanStartFocus112",2),System.Tuple.Create("TryPreviewFocusDamage112",4),System.Tuple.Create("StartFocusCombat112",2),System.Tuple.Create("CancelPendingFocus112",0)}) Check(System.Linq.Enumerable.Any(typeof(PortGame).GetMethods(Public),m=>m.Name==pair.Item1&&m.GetParameters().Length==pair.Item2),"required public method "+pair.Item1); Check(System.Linq.Enumerable.Contains(System.Enum.GetNames(typeof(PortJourneyFeature)),"FocusHunt112"),"shared FocusHunt112 access policy"); });
                // Owned is checked both during normal combat and after exit, proving the ordinary
                // path itself does not alter the owned lists.
                Phase("02-off-baseline-and-owned-references",()=>{ using(var f=new Fixture(this,false,31)){ var owned=new Owned(f.game); OffRoster(f.game); owned.Check(this,f.game); Check(f.game.ExitCombat(),"Off native exit"); owned.Check(this,f.game); } });
                // Each access blocker is applied alone and undone before the next. Mask 0 has no
                // Stage5 bit despite high level and unlocked stages; a foreign save path, a
                // version-99 chronicle and the Original route must each deny access.
                Phase("03-earned-access-original-and-foreign-readonly",()=>{ using(var no=new Fixture(this,false,0)){Check(!Bool(no.game,"FocusUnlocked112"),"max25 and level20 cannot manufacture Stage5 bit");Rejected(no,new[]{"sword"});} using(var f=new Fixture(this,false,31)){Check(Bool(f.game,"FocusUnlocked112"),"controlled saved Stage5 access");typeof(PortLegacyJourney).GetField("pendingVictory",Private).SetValue(f.legacy,true);Rejected(f,new[]{"sword"});typeof(PortLegacyJourney).GetField("pendingVictory",Private).SetValue(f.legacy,false);var saved=f.game.SavePathOverride;f.game.SavePathOverride=saved+".foreign";Check(!Bool(f.game,"FocusUnlocked112"),"foreign Chronicle path cannot lend Stage5");Rejected(f,new[]{"sword"});f.game.SavePathOverride=saved;System.IO.File.WriteAllText(saved+".chronicle.json","{\"version\":99}");f.legacy.Load();Check(!Bool(f.game,"FocusUnlocked112"),"future readonly Chronicle cannot lend rights");Rejected(f,new[]{"sword"});} using(var ori=new Fixture(this,false,31)){Check(ori.game.StartAdventure(),"explicit controlled Original route");ori.legacy.Load();Check(!Bool(ori.game,"FocusUnlocked112"),"Original route never unlocks focus");Rejected(ori,new[]{"sword"});} });
                // Covers null, unknown, duplicate, null-element and four-entry selections, plus
                // class weapons and tower ids used as normal weapons or allies. Zeroing wand and
                // nessie then shows level 0 counts as unowned, while both null and "" mean no
                // ally.
                Phase("04-selection-countercases-and-owned-zero",()=>{ using(var f=new Fixture(this,false,31)){ var owned=new Owned(f.game); foreach(var bad in new[]{null,new[]{"unknown"},new[]{"axe"},new[]{"chakram"},new[]{"flail"},new[]{"flameTower"},new[]{"flameTowerDamage"},new[]{"battleAxe"},new[]{"sword","sword"},new[]{"sword","bow","wand","staff"},new[]{"sword",null}})Rejected(f,bad); foreach(var ally in new[]{"unknown","axe","sword","flameTower"})Rejected(f,new[]{"sword"},ally); owned.Check(this,f.game); System.Linq.Enumerable.First(f.game.State.weaponUpgrades,x=>x.id=="wand").level=0;Rejected(f,new[]{"wand"});PortFocusHunt112SelfTest.Set(f.game.State.allyUpgrades,"nessie",0);Rejected(f,new[]{"sword"},"nessie");Check(Can(f.game,new[]{"sword"},null)&&Can(f.game,new[]{"sword"},""),"zero ally represented by null or empty");} });
                // Each raw field is set to a known-but-blocking value and to junk, then restored.
                // Screen, pending choice, auto combat, stage 26 above max 25, and max 4 below the
                // current stage 5 are likewise tried one at a time.
                Phase("05-raw-configuration-and-idle-guards",()=>{ using(var f=new Fixture(this,false,31)){ var game=f.game;foreach(var fieldName in new[]{"selectedBiome","selectedExpedition","selectedEncounterEvent"}) { var field=typeof(PortState).GetField(fieldName);var old=field.GetValue(game.State);foreach(var bad in new[]{fieldName=="selectedBiome"?"amberSavanna":fieldName=="selectedExpedition"?"stampede":"trailRoute","invalid-raw"}){field.SetValue(game.State,bad);Rejected(f,new[]{"sword"});}field.SetValue(game.State,old);}var save=PortFocusHunt112SelfTest.Saved(f.legacy);foreach(var mode in new[]{"meteor","invalid-raw"}){save.selectedMode=mode;Rejected(f,new[]{"sword"});}save.selectedMode="standard";foreach(var trial in new[]{"read","invalid-raw"}){save.selectedFieldTrial=trial;Rejected(f,new[]{"sword"});}save.selectedFieldTrial="off";game.State.screen="welcome";Rejected(f,new[]{"sword"});game.State.screen="tree";game.State.pendingCombatChoice=true;Rejected(f,new[]{"sword"});game.State.pendingCombatChoice=false;game.State.autoCombat.active=true;Rejected(f,new[]{"sword"});game.State.autoCombat.active=false;game.State.currentStageLevel=26;Rejected(f,new[]{"sword"});game.State.currentStageLevel=5;game.State.maxStageUnlocked=4;Rejected(f,new[]{"sword"});} });
                // TryPreviewFocusDamage112 returns the damage through out-parameters, read from
                // args[2] after the call. The checks then show an owned class weapon allows an
                // empty selection, a missing class weapon is not created, and a start-config
                // blocker stops starting but not previewing.
                Phase("06-preview-minimum-fixedclass-and-pure-reads",()=>{ using(var f=new Fixture(this,false,31)){ var before=UnityEngine.JsonUtility.ToJson(f.game.State);var files=PortFocusHunt112SelfTest.Family(f.profile);object[] args={new[]{"wand","bow"},null,0f,""};Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.ApiArgs(f.game,"TryPreviewFocusDamage112",args)),"owned preview accepted");Near(System.Convert.ToSingle(args[2]),PortFocusHunt112SelfTest.Expected(f.game,new[]{"wand","bow"}),"preview exact common scaled basis");Check(before==UnityEngine.JsonUtility.ToJson(f.game.State)&&files==PortFocusHunt112SelfTest.Family(f.profile),"preview does not ApplyUpgrades/save/mutate"); Check(Can(f.game,new string[0],null),"current owned fixed class weapon permits no normal slot");f.game.State.currentClass="";Check(!Can(f.game,new string[0],null)&&Can(f.game,new[]{"sword"},null),"no class requires an active normal weapon");foreach(var badClass in new[]{"PENDING_CLASS_SELECTION","unknown"}){f.game.State.currentClass=badClass;Rejected(f,new[]{"sword"});}f.game.State.currentClass="warrior";PortFocusHunt112SelfTest.Set(f.game.State.weaponUpgrades,"battleAxe",0);Check(!Can(f.game,new string[0],null)&&Can(f.game,new[]{"sword"},null),"missing class weapon is not minted");f.game.State.currentClass="warrior";PortFocusHunt112SelfTest.Saved(f.legacy).selectedMode="meteor";args=new object[]{new[]{"sword"},null,0f,""};Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.ApiArgs(f.game,"TryPreviewFocusDamage112",args)) && !Can(f.game,new[]{"sword"}),"valid preview survives current start-config blocker");} });
                // Selection order wand,bow still yields bow,wand,battleAxe because orbitals follow
                // catalog order. Orbital damage is the raw weapon curve, while the selection ratio
                // is applied only once through CombatToolDamage112. Exit must return to the full
                // normal roster.
                Phase("07-selected-materialization-and-no-orbital-double-factor",()=>{ using(var f=new Fixture(this,false,31)){var game=f.game;var owned=new Owned(game);Check(Start(game,new[]{"wand","bow"},"nessie") && Bool(game,"FocusHuntActive112") && !Bool(game,"PendingFocus112"),"direct focus starts running");Check(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(game.State.orbitals,o=>o.weaponId),new[]{"bow","wand","battleAxe"}),"stable catalog selection plus only current fixed class");Check(game.State.allies.Count==1&&game.State.allies[0].id=="nessie"&&game.State.towers.Count==0,"selected one ally, tower paused");foreach(var o in game.State.orbitals) Near(o.damage,PortFocusHunt112SelfTest.ExpectedWeaponBasis(game,PortCatalog.Find(o.weaponId)),"orbital uses the full weapon curve without a second selection factor "+o.weaponId);Near(Damage(game),PortFocusHunt112SelfTest.Expected(game,new[]{"wand","bow"}),"selected ratio on common scalar");Check((string)PortFocusHunt112SelfTest.Get(game,"RunningAllyId112")=="nessie"&&(string)PortFocusHunt112SelfTest.Get(game,"RunningClassWeaponId112")=="battleAxe"&&!string.IsNullOrEmpty(System.Convert.ToString(PortFocusHunt112SelfTest.Get(game,"FocusRunId112"))),"explicit immutable render identity");owned.Check(this,game);game.ExitCombat();owned.Check(this,game);OffRoster(game);game.ExitCombat();} });
                // Mutating the caller's array and any writable returned list must not change the
                // running roster. Scaling toolDamage by 1.25 must scale Damage by the same factor:
                // with ratio 0.2, toolDamage 100 becomes 125 and Damage becomes 25.
                Phase("08-copied-selection-readonly-render-and-live-common-scaler",()=>{ using(var f=new Fixture(this,false,31)){var game=f.game;var ids=new[]{"staff","wand"};Check(Start(game,ids),"focus starts");float ratio=PortFocusHunt112SelfTest.Expected(game,ids)/game.State.toolDamage;ids[0]="sword";var running=PortFocusHunt112SelfTest.Get(game,"RunningWeaponIds112");if(running is string[] rs && rs.Length>0) rs[0]="sword";else if(running is System.Collections.Generic.IList<string> list && !list.IsReadOnly && list.Count>0) list[0]="sword";Check(System.Linq.Enumerable.Any(game.State.orbitals,o=>o.weaponId=="staff")&&!System.Linq.Enumerable.Any(game.State.orbitals,o=>o.weaponId=="sword"),"caller mutation cannot rematerialize roster");Check(System.Linq.Enumerable.Contains(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)PortFocusHunt112SelfTest.Get(game,"RunningWeaponIds112")),System.Convert.ToString),"staff"),"render data cannot mutate internal selection");float old=game.State.toolDamage;game.State.toolDamage=old*1.25f;Near(Damage(game),game.State.toolDamage*ratio,"fixed base ratio uses live native common scalar");game.State.toolDamage=old;Check(!Start(game,new[]{"sword"},null)&&!game.StartCombat(),"running start cannot be overwritten");game.ExitCombat();} });
                // With combatChoices owned, a focus start waits on a buff choice. Repeat starts
                // and fake choices must leave State and the offered-ids reference unchanged, and
                // cancel restores the prior references. A later normal pending choice must be
                // ignored by focus cancel and fire exactly one Start event.
                Phase("09-pending-buff-repeat-choice-cancel-off",()=>{ using(var f=new Fixture(this,true,31)){var game=f.game;var unowned=new Owned(game);var oldIds=game.State.buffChoiceIds;var oldValue=game.State.activeCombatBuff;int starts=0;game.CombatEvent+=e=>{if(e=="Start")starts++;};Check(Start(game,new[]{"wand"},"nessie") && Bool(game,"PendingFocus112") && !game.State.inCombat,"focus native pending buff");var ids=game.State.buffChoiceIds;var snap=UnityEngine.JsonUtility.ToJson(game.State);Check(!Start(game,new[]{"sword"})&&!game.StartCombat()&&!game.ChooseCombatBuff("not-offered")&&snap==UnityEngine.JsonUtility.ToJson(game.State)&&ids==game.State.buffChoiceIds,"pending repeated/fake choice has no reroll");Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.Api(game,"CancelPendingFocus112")) && !Bool(game,"PendingFocus112") && !game.State.pendingCombatChoice && oldIds==game.State.buffChoiceIds && game.State.activeCombatBuff==oldValue,"cancel restores only owned pending fields and references");unowned.Check(this,game);Check(!System.Convert.ToBoolean(PortFocusHunt112SelfTest.Api(game,"CancelPendingFocus112")),"repeat cancel has no foreign target");Check(game.StartCombat() && game.State.pendingCombatChoice && !Bool(game,"PendingFocus112"),"normal pending remains normal");var normal=game.State.buffChoiceIds;Check(!System.Convert.ToBoolean(PortFocusHunt112SelfTest.Api(game,"CancelPendingFocus112")) && normal==game.State.buffChoiceIds && game.State.pendingCombatChoice,"focus cancel leaves normal pending alone");Check(game.ChooseCombatBuff(normal[0]) && starts==1 && !Bool(game,"FocusHuntActive112"),"normal buff starts only normal once");game.ExitCombat();} });
                // For each of six binding changes made while a choice is pending, choosing the old
                // buff must fail without writes. Restoring the original state and path must not
                // revive the stale preparation; only a successful private Load clears it.
                Phase("10-pending-binding-revalidation-and-safe-load",()=>{ foreach(string mutation in new[]{"path","state","class","stage","owned","biome"}){ using(var f=new Fixture(this,true,31)){var game=f.game;Check(Start(game,new[]{"wand"}),"bound pending setup "+mutation);var oldState=game.State;string oldPath=game.SavePathOverride;var oldBuff=game.State.buffChoiceIds[0];if(mutation=="path") game.SavePathOverride=oldPath+".foreign";if(mutation=="state") game.State=new PortState();if(mutation=="class") game.State.currentClass="mage";if(mutation=="stage") game.State.currentStageLevel=4;if(mutation=="owned") PortFocusHunt112SelfTest.Set(game.State.weaponUpgrades,"wand",game.Level("wand")+1);if(mutation=="biome") game.State.selectedBiome="amberSavanna";var snap=UnityEngine.JsonUtility.ToJson(game.State);var files=PortFocusHunt112SelfTest.Family(oldPath);Check(!game.ChooseCombatBuff(oldBuff)&&!game.State.inCombat,"invalid pending cannot begin "+mutation);Check(snap==UnityEngine.JsonUtility.ToJson(game.State)&&files==PortFocusHunt112SelfTest.Family(oldPath)&&!System.IO.File.Exists(oldPath+".foreign"),"invalid pending cannot mutate foreign state/write/reward "+mutation);game.State=oldState;game.SavePathOverride=oldPath;Check(!game.ChooseCombatBuff(oldBuff) && !game.StartCombat(),"mere binding return cannot consume stale preparation "+mutation);Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.Invoke(game,"Load")),"successful private native load is safe reset");Check(!Bool(game,"PendingFocus112") && !Bool(game,"FocusHuntActive112"),"load removes quarantined context");} } });
                // Runs once pending and once running. Mask 127 grants seven cleared stages, and
                // nessie is zeroed so both purchases are genuinely eligible before the start;
                // every listed mutator must then refuse and leave State and files unchanged.
                Phase("11-focused-mutator-denials",()=>{ foreach(bool pending in new[]{true,false}){using(var f=new Fixture(this,pending,127)){var game=f.game;PortFocusHunt112SelfTest.Set(game.State.allyUpgrades,"nessie",0);Check(game.CanBuy("sword")&&game.CanBuy("nessie"),"mutator countercases actually eligible Off");Check(Start(game,new[]{"wand"}),"mutation guard setup");var snap=UnityEngine.JsonUtility.ToJson(game.State);var files=PortFocusHunt112SelfTest.Family(f.profile);Check(!game.CanBuy("sword")&&!game.CanBuy("nessie")&&!game.BuyNode("sword")&&!game.BuyAlly("nessie")&&!game.BuyPrestige("prestigeDamage1")&&!game.UpgradeSkill("focusShot")&&!game.SelectClass("mage")&&!game.UnlockSkill("shockwave")&&!game.SelectStage(4)&&!game.Prestige()&&!game.ToggleAutoCombat(),"all listed focus mutators deny pending/running");Check(snap==UnityEngine.JsonUtility.ToJson(game.State)&&files==PortFocusHunt112SelfTest.Family(f.profile),"denials preserve complete State/files"); if(pending) PortFocusHunt112SelfTest.Api(game,"CancelPendingFocus112"); else game.ExitCombat(); }} });
                // ratio here is the effective focus damage, and crit, chain, cleave, echo and buff
                // are zeroed so hits are exact multiples of it. For poison and burn over 0.1s with
                // ratio 50, the expected loss is (1.5+4)*0.1=0.55. The source scans require manual
                // combat paths to avoid raw State.toolDamage and full-ownership paths to keep it.
                Phase("12-manual-consumers-native-shots-skills-effects-dots",()=>{ using(var f=new Fixture(this,false,31)){var game=f.game;Check(Start(game,new[]{"wand"},"nessie"),"consumer focus setup");float ratio=Damage(game);var enemy=PortFocusHunt112SelfTest.Target(game);PortFocusHunt112SelfTest.Invoke(game,"FireAllies");Near(System.Linq.Enumerable.Last(game.State.projectiles,p=>p.weaponId=="nessie").damage,ratio*1.8f,"native ally projectile effective basis");game.State.projectiles.Clear();game.State.critChance=-1;game.State.crushingBlowChance=0;game.State.chainDamageChance=0;game.State.chainCount=0;game.State.cleaveTargets=0;game.State.spellEchoChance=0;game.State.activeCombatBuff="";float hp=enemy.health;Check(game.UseSkill("focusShot")&&game.CanvasClick(enemy.x,enemy.y),"native targeted focus skill");Near(hp-enemy.health,ratio*1.25f,"targeted skill one common ratio");game.State.explosions.Clear();game.State.explosions.Add(new PortEffect{kind="whirlwindCast",life=1,duration=1,timer=0});PortFocusHunt112SelfTest.Invoke(game,"UpdateEffects",0.2f);Near(System.Linq.Enumerable.First(game.State.projectiles,p=>p.weaponId=="warriorwhirlwind").damage,ratio*2f,"deferred skill projectile basis");game.State.explosions.Clear();game.State.explosions.Add(new PortEffect{kind="meteorPending",life=.01f,timer=2,radius=150,x=enemy.x,y=enemy.y,damage=1});PortFocusHunt112SelfTest.Invoke(game,"UpdateEffects",0.02f);Near(System.Linq.Enumerable.First(game.State.explosions,e=>e.kind=="firefield").damage,ratio*.35f,"deferred meteor field basis");game.State.explosions.Clear();enemy.poisonTimer=1;enemy.burnTimer=1;hp=enemy.health;PortFocusHunt112SelfTest.Invoke(game,"MoveEnemies",0.1f);Near(hp-enemy.health,(UnityEngine.Mathf.Max(1,ratio*.03f)+UnityEngine.Mathf.Max(1,ratio*.08f))*.1f,"native poison/burn use effective basis");game.ExitCombat();} string text=System.IO.File.ReadAllText(System.IO.Path.Combine(UnityEngine.Application.dataPath,"Scripts/Core/PortGame.Combat.cs"));foreach(string m in new[]{"MovePlayer","MoveEnemies","FireAllies","DefeatEnemy","UpdateEffects","ExecuteInstantSkill","ExecuteTargetSkill","ExecuteUltimate"})Check(!PortFocusHunt112SelfTest.MethodBody(text,m).Contains("State.toolDamage"),"manual method has no raw unselected scalar: "+m);foreach(string m in new[]{"ApplyUpgrades","AutoCombatTick","CalculateOffline"})Check(PortFocusHunt112SelfTest.MethodBody(text,m).Contains("State.toolDamage"),"full ownership scalar retained in "+m); });
                // The save written during focus must hold the raw scalar and full levels with no
                // focus text. Offline kills for 120s at stage 5 use divisor 50*(1+4*0.3)=110; with
                // full 100 that gives floor(120*100*0.3/110)=32, within ±1.
                Phase("13-autosave-fullstats-and-offline-auto-raw",()=>{ using(var f=new Fixture(this,false,31)){var game=f.game;var owned=new Owned(game);float raw=game.State.toolDamage;Check(Start(game,new[]{"wand"},"nessie") && game.TrySave(),"normal native autosave-equivalent during focus");var loaded=UnityEngine.JsonUtility.FromJson<PortState>(System.IO.File.ReadAllText(f.profile));Check(loaded.toolDamage==raw && PortFocusHunt112SelfTest.Levels(loaded.weaponUpgrades)==PortFocusHunt112SelfTest.Levels(game.State.weaponUpgrades)&&PortFocusHunt112SelfTest.Levels(loaded.allyUpgrades)==PortFocusHunt112SelfTest.Levels(game.State.allyUpgrades)&&!System.IO.File.ReadAllText(f.profile).Contains("focusHunt"),"save keeps full stats/purchases and no focus metadata");owned.Check(this,game);game.ExitCombat();var state=game.State;state.lastSaveTimeUtcTicks=System.DateTime.UtcNow.AddSeconds(-120).Ticks;PortFocusHunt112SelfTest.Invoke(game,"CalculateOffline");float full=System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(PortCatalog.Allies,a=>game.Level(a.id)>0),a=>raw*a.damageMultiplier)+raw*.3f;int expected=(int)System.Math.Floor((double)game.State.pendingOfflineSeconds*full*.3/(50*(1+(game.State.currentStageLevel-1)*.3)));Check(System.Math.Abs(game.State.pendingOfflineKills-expected)<=1,"offline exact full ownership formula");Check(game.ToggleAutoCombat() && game.State.autoCombat.active,"auto allowed only after Off cleanup");Near(Damage(game),raw,"auto remains raw full scalar");game.ToggleAutoCombat();} });
                // After each binding change while running, direct actions and one CombatTick must
                // act on nothing and report zero damage. After the binding is restored, another
                // tick must still report zero instead of falling back to full power; only Load
                // clears the state.
                Phase("14-running-binding-quarantine-no-fallback-no-payout",()=>{ foreach(string mutation in new[]{"path","state","class","stage"}){using(var f=new Fixture(this,false,31)){var game=f.game;Check(Start(game,new[]{"wand"}),"running binding setup "+mutation);var oldState=game.State;string oldPath=game.SavePathOverride;if(mutation=="path") game.SavePathOverride=oldPath+".foreign";if(mutation=="state") game.State=new PortState();if(mutation=="class") game.State.currentClass="mage";if(mutation=="stage") game.State.currentStageLevel=4;var snap=UnityEngine.JsonUtility.ToJson(game.State);var files=PortFocusHunt112SelfTest.Family(oldPath);Check(!game.UseSkill("focusShot")&&!game.CanvasClick(5,5)&&!game.ExitCombat(),"invalid direct calls cannot act or settle "+mutation);PortFocusHunt112SelfTest.Invoke(game,"CombatTick",0.02f);Check(Damage(game)==0&&snap==UnityEngine.JsonUtility.ToJson(game.State)&&files==PortFocusHunt112SelfTest.Family(oldPath)&&!System.IO.File.Exists(oldPath+".foreign"),"quarantine causes no foreign mutation/payout/file "+mutation);game.State=oldState;game.SavePathOverride=oldPath;Check(Damage(game)==0&&!game.UseSkill("focusShot")&&!game.ExitCombat(),"return cannot revive invalid slot "+mutation);PortFocusHunt112SelfTest.Invoke(game,"CombatTick",0.02f);Check(Damage(game)==0&&files==PortFocusHunt112SelfTest.Family(oldPath),"next frame cannot full-power fallback "+mutation);Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.Invoke(game,"Load")),"safe explicit Load resets quarantine");}} });
                // Each ending must clear focus and restore Damage to exactly toolDamage. Only the
                // victory ending may add one chronicle victory and one receipt; the boss is killed
                // with health+1 damage so the hit is lethal.
                Phase("15-native-exit-death-victory-no-new-reward",()=>{ foreach(string ending in new[]{"exit","death","victory"}){using(var f=new Fixture(this,false,31)){var game=f.game;var owned=new Owned(game);int victories=f.legacy.TotalVictories;int receipts=PortFocusHunt112SelfTest.Saved(f.legacy).victoryReceipts.Count;Check(Start(game,new[]{"wand"}),"lifecycle focus setup "+ending);if(ending=="exit") Check(game.ExitCombat(),"bound exit normal settlement");if(ending=="death") PortFocusHunt112SelfTest.Invoke(game,"Die");if(ending=="victory"){PortFocusHunt112SelfTest.Invoke(game,"SpawnBoss");var boss=System.Linq.Enumerable.First(game.State.enemies,e=>e.isBoss);PortFocusHunt112SelfTest.Invoke(game,"DamageEnemy",boss,boss.health+1,boss.x,boss.y,false);}Check(!Bool(game,"FocusHuntActive112") && !Bool(game,"PendingFocus112") && Damage(game)==game.State.toolDamage,"terminal cleanup before normal state "+ending);owned.Check(this,game);Check(f.legacy.TotalVictories==victories+(ending=="victory"?1:0) && PortFocusHunt112SelfTest.Saved(f.legacy).victoryReceipts.Count==receipts+(ending=="victory"?1:0),"only ordinary Chronicle victory receipt "+ending);OffRoster(game);game.ExitCombat();} } });
                // While focus runs, failed profile starts must keep the same run id. After exit, a
                // successful Journey restart and a prestige must leave no focus context, and a
                // private Load must clear a pending preparation.
                Phase("16-successful-load-prestige-and-rejected-load-retain-run",()=>{ using(var f=new Fixture(this,false,31)){var game=f.game;Check(Start(game,new[]{"wand"}),"active rejection setup");string run=System.Convert.ToString(PortFocusHunt112SelfTest.Get(game,"FocusRunId112"));Check(!game.StartJourney()&&!game.StartAdventure()&&Bool(game,"FocusHuntActive112")&&run==System.Convert.ToString(PortFocusHunt112SelfTest.Get(game,"FocusRunId112")),"rejected profile start cannot disarm valid combat");game.ExitCombat();Check(game.StartJourney(),"successful Journey reload");f.legacy.Load();Check(!Bool(game,"FocusHuntActive112")&&!Bool(game,"PendingFocus112"),"profile reload removes focus");OffRoster(game);game.ExitCombat();Check(game.Prestige()&&!Bool(game,"FocusHuntActive112")&&!Bool(game,"PendingFocus112"),"successful Off prestige has no leftover focus");} using(var f=new Fixture(this,true,31)){Check(Start(f.game,new[]{"wand"}),"pending private load setup");Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.Invoke(f.game,"Load")),"private successful Load");Check(!Bool(f.game,"PendingFocus112")&&!Bool(f.game,"FocusHuntActive112"),"private successful Load clears preparation");} });
                // Hashes the keyboard source into the report, since this phase depends on its
                // behaviour.
                Phase("17-keyboard-foreign-state-and-held-input-quarantine",()=>{ string path=System.IO.Path.Combine(UnityEngine.Application.dataPath,"Scripts/Core/PortGame.Keyboard.cs"); report.sources.Add(new Source{path=path,sha256=PortFocusHunt112SelfTest.Hash(path)});
                    // Runs six fixtures, one per operation with and without held input, so a held
                    // move begun on the original State is also covered.
                    foreach(string operation in new[]{"Begin","Update","End"}) foreach(bool held in new[]{false,true}){ using(var f=new Fixture(this,false,31)){var game=f.game;Check(Start(game,new[]{"wand"}),"keyboard focus setup "+operation+" held="+held);if(held) Check(game.BeginKeyboardMove(UnityEngine.Vector2.right) && game.KeyboardMoving,"native old held input before foreign binding");var oldState=game.State;var oldSnapshot=UnityEngine.JsonUtility.ToJson(oldState);var oldSave=PortFocusHunt112SelfTest.Family(f.profile);
                            // The foreign state carries distinctive values (7 clicks, 11 total,
                            // target 321,654) so any keyboard write shows up. The private
                            // direction must read zero and both the foreign and original states
                            // must stay unchanged.
                            var foreign=new PortState{screen="combat",inCombat=true,currentClass="warrior",currentStageLevel=5,maxStageUnlocked=25,movementClicks=7,player=new PortPlayer{x=100,y=120,targetX=321,targetY=654},achievementStats=new PortAchievementStats{totalClicks=11}};game.State=foreign;var foreignSnapshot=UnityEngine.JsonUtility.ToJson(foreign);bool accepted=false;if(operation=="Begin") accepted=game.BeginKeyboardMove(UnityEngine.Vector2.up);else if(operation=="Update") game.UpdateKeyboardMove(UnityEngine.Vector2.up);else game.EndKeyboardMove();string afterSnapshot=UnityEngine.JsonUtility.ToJson(foreign);var direction=(UnityEngine.Vector2)typeof(PortGame).GetField("keyboardDirection",Private).GetValue(game);Check(!accepted&&!game.KeyboardMoving&&direction==UnityEngine.Vector2.zero&&foreignSnapshot==afterSnapshot&&foreign.movementClicks==7&&foreign.achievementStats.totalClicks==11&&foreign.player.targetX==321&&foreign.player.targetY==654&&oldSnapshot==UnityEngine.JsonUtility.ToJson(oldState)&&oldSave==PortFocusHunt112SelfTest.Family(f.profile),"foreign keyboard "+operation+" held="+held+" accepted="+accepted+" moving="+game.KeyboardMoving+" direction="+direction+" before="+foreignSnapshot+" after="+afterSnapshot);
                            // Putting the original State back must not revive the focus slot:
                            // damage stays 0 and skills and exit are refused until Load.
                            game.State=oldState;Check(Damage(game)==0&&!game.UseSkill("focusShot")&&!game.ExitCombat()&&oldSnapshot==UnityEngine.JsonUtility.ToJson(oldState)&&oldSave==PortFocusHunt112SelfTest.Family(f.profile),"keyboard return cannot revive old focus slot or settle "+operation+" held="+held);Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.Invoke(game,"Load")) && !Bool(game,"FocusHuntActive112") && !Bool(game,"PendingFocus112"),"explicit native Load clears keyboard quarantine");
                        }}
                }); 
                // Records the chronicle combat source hash alongside the other sources.
                Phase("18-apex-foreign-state-and-readiness-quarantine",()=>{ string path=System.IO.Path.Combine(UnityEngine.Application.dataPath,"Scripts/Core/PortGame.ChronicleCombat.cs"); report.sources.Add(new Source{path=path,sha256=PortFocusHunt112SelfTest.Hash(path)});
                    // Mask (1<<20)-1 sets 20 cleared-stage bits, which the check expects to unlock
                    // Apex.
                    using(var f=new Fixture(this,false,(1<<20)-1)){var game=f.game;Check(f.legacy.ApexUnlocked && Start(game,new[]{"wand"}),"controlled Stage20 right and native focus start");
                        // Charge is set to 100 through the private field so readiness comes from
                        // the real CanApex gate rather than from gameplay.
                        typeof(PortGame).GetField("apexCharge",Private).SetValue(game,100f);Check(game.CanApex && game.ApexCharge==100f,"explicit readiness fixture reaches the real native Apex gate");
                        var oldState=game.State;var oldSnapshot=UnityEngine.JsonUtility.ToJson(oldState);var oldSave=PortFocusHunt112SelfTest.Family(f.profile);float oldCharge=game.ApexCharge;float oldRemaining=game.ApexRemaining;
                        // The foreign state starts with one existing effect so the check can prove
                        // Apex neither replaced the effects list nor added or swapped entries.
                        var foreign=new PortState{screen="combat",inCombat=true,currentClass="warrior",currentStageLevel=5,maxStageUnlocked=25};var foreignEffects=foreign.explosions;var foreignEffect=new PortEffect{kind="controlled-existing",radius=44,life=3};foreignEffects.Add(foreignEffect);game.State=foreign;var foreignSnapshot=UnityEngine.JsonUtility.ToJson(foreign);
                        bool readyBefore=game.CanApex;bool accepted=game.ActivateApex();string afterSnapshot=UnityEngine.JsonUtility.ToJson(foreign);
                        // Under the foreign state Apex must be neither ready nor accepted, with
                        // charge and remaining time unchanged and both states and files untouched.
                        Check(!readyBefore&&!accepted&&foreignSnapshot==afterSnapshot&&ReferenceEquals(foreignEffects,foreign.explosions)&&foreign.explosions.Count==1&&ReferenceEquals(foreign.explosions[0],foreignEffect)&&game.ApexCharge==oldCharge&&game.ApexRemaining==oldRemaining&&oldSnapshot==UnityEngine.JsonUtility.ToJson(oldState)&&oldSave==PortFocusHunt112SelfTest.Family(f.profile),"foreign Apex ready="+readyBefore+" accepted="+accepted+" chargeBefore="+oldCharge+" chargeAfter="+game.ApexCharge+" remainingBefore="+oldRemaining+" remainingAfter="+game.ApexRemaining+" before="+foreignSnapshot+" after="+afterSnapshot);
                        game.State=oldState;Check(!game.CanApex && !game.ActivateApex() && Damage(game)==0 && !game.ExitCombat() && game.ApexCharge==oldCharge && game.ApexRemaining==oldRemaining && oldSnapshot==UnityEngine.JsonUtility.ToJson(oldState) && oldSave==PortFocusHunt112SelfTest.Family(f.profile),"Apex return cannot revive old focus slot or settle");
                        // Load is the step that clears the Apex quarantine; the fixture's Dispose
                        // then removes the holder.
                        Check(System.Convert.ToBoolean(PortFocusHunt112SelfTest.Invoke(game,"Load")) && !Bool(game,"FocusHuntActive112") && !Bool(game,"PendingFocus112"),"explicit native Load clears Apex quarantine");
                    }
                });
            }
        }
    }
}
