/*
 * Drives the camp landing scene and the journey-mode tutorial. PortBrisatoCampWalk191 animates the
 * arrival walk and unlocks the dialogue once it finishes. PortTutorialPractice132 is a phase
 * machine bound to one game, state and save profile, stepping through Arrival, Purchase,
 * PurchaseConfirmed, MovementBriefing, HuntReady, HuntMovement and Complete as its methods are
 * called. A sword purchase is verified by taking a PortTutorialPurchase132 receipt from
 * CapturePurchase before buying and passing it to ObservePurchase afterwards. Snapshot gives
 * callers a read-only copy of the tracker, and smaller components draw a speech tail, filter a
 * button, page examples and animate a rank label.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>
    /// Walks Brisato in from the left, then fades in her dialogue and enables its advance button.
    /// </summary>
    public sealed class PortBrisatoCampWalk191 : MonoBehaviour
    {
        /// <summary>
        /// The walk lasts 1.55 s of unscaled time, after which the dialogue fades in over 0.18 s.
        /// </summary>
        const float WalkSeconds = 1.55f;
        readonly PortActorFrames frames = new PortActorFrames();
        RawImage actor; RectTransform shadow; CanvasGroup dialogue; Button advance;
        /// <summary>
        /// Arrived turns true once, when the dialogue first reaches full opacity. ground is
        /// measured downward, which is why y positions are negated.
        /// </summary>
        float destination, ground, started; public bool Arrived { get; private set; }
        public void Initialize(float x, float y, CanvasGroup speech, Button next)
        {
            destination = x; ground = y; dialogue = speech; advance = next;
            // Dialogue stays hidden and unclickable until the walk ends, so the player cannot
            // advance before Brisato arrives.
            dialogue.alpha = 0; dialogue.blocksRaycasts = false; dialogue.interactable = false;
            advance.interactable = false;
            shadow = PortWidgets.Shape(transform, "Brisato foot shadow", 0,0,65,12,new Color(0.08f,0.04f,0.02f,0.64f),new Color(0.08f,0.04f,0.02f,0.16f),6, default,0).rectTransform;
            shadow.GetComponent<Graphic>().raycastTarget = false;
            actor = PortWidgets.Picture(transform, "Brisato walking into the tree", null, 0,0,1,1);
            actor.raycastTarget = false;
            // Calling Update here places the actor and shadow at the start position before the
            // first rendered frame.
            started = Time.unscaledTime; Update();
        }
        void Update()
        {
            if (actor == null) return;
            // At 0.775 s progress is 0.5, putting the foot halfway from x = -70 to destination.
            float elapsed = Mathf.Max(0, Time.unscaledTime - started), progress = Mathf.Clamp01(elapsed / WalkSeconds);
            var travelled = Mathf.Lerp(-70, destination, progress);
            shadow.anchoredPosition = new Vector2(travelled-32,-(ground-5));
            // Size, position and frame are reapplied only when Select returns true; its first
            // argument is true only while the walk is still running.
            if (frames.Select(elapsed < WalkSeconds, -1, Time.unscaledTime))
            {
                // The cell is 190 units scaled by DrawnCellRatio, and the point TopLeftForFoot
                // returns for the foot is used, with y negated, as the anchored position.
                var cell = Vector2.Scale(Vector2.one*190, frames.DrawnCellRatio);
                var foot = frames.TopLeftForFoot(new Vector2(travelled, ground), cell, false);
                actor.rectTransform.anchoredPosition = new Vector2(foot.x, -foot.y);
                actor.rectTransform.sizeDelta = cell; frames.ApplySelected(actor, false);
            }
            if (elapsed < WalkSeconds) return;
            dialogue.alpha = Mathf.Clamp01((elapsed-WalkSeconds)/0.18f);
            // The Arrived check makes the unlocking below run once rather than on every later
            // frame.
            if (Arrived || dialogue.alpha < 1) return;
            Arrived = true; dialogue.blocksRaycasts = true; dialogue.interactable = true;
            // Selecting the advance button lets keyboard or gamepad submit continue the dialogue
            // without a click. The call is skipped when no EventSystem exists.
            advance.interactable = true; EventSystem.current?.SetSelectedGameObject(advance.gameObject);
        }
    }

    public sealed class PortBrisatoSpeechTail191 : MaskableGraphic
    {
        /// <summary>
        /// Draws an AmberDark triangle, then a PanelBottom one shifted a few units right and drawn
        /// after it. The amber shows only where the second does not cover it.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            mesh.AddVert(new Vector2(0,-28),PortWidgets.AmberDark,Vector2.zero); mesh.AddVert(new Vector2(26,-1),PortWidgets.AmberDark,Vector2.zero); mesh.AddVert(new Vector2(26,-24),PortWidgets.AmberDark,Vector2.zero);
            mesh.AddTriangle(0,1,2); mesh.AddVert(new Vector2(5,-26),PortWidgets.PanelBottom,Vector2.zero); mesh.AddVert(new Vector2(29,-4),PortWidgets.PanelBottom,Vector2.zero); mesh.AddVert(new Vector2(29,-22),PortWidgets.PanelBottom,Vector2.zero); mesh.AddTriangle(3,4,5);
        }
    }

    public sealed class PortPressureVentButton92 : Button
    {
        public override void OnSubmit(BaseEventData eventData)
        {
            // A submit arriving in the frame Space goes down is dropped, so Space does not press
            // this button while other submit inputs still do.
            if (Input.GetKeyDown(KeyCode.Space)) return;
            base.OnSubmit(eventData);
        }
    }

    public readonly struct PortTutorialSnapshot132
    {
        /// <summary>
        /// NewPurchase is derived here and is true whenever at least one purchase commit has been
        /// recorded.
        /// </summary>
        internal PortTutorialSnapshot132(PortTutorialPhase132 phase,int generation,int run,int commits,int level,double cost,bool automatic,bool started,bool moved) { Phase=phase; Generation=generation; RunGeneration=run; PurchaseCommits=commits; SwordLevel=level; Cost=cost; Automatic=automatic; NewPurchase=commits>0; RunStarted=started; MovementObserved=moved; }
        public PortTutorialPhase132 Phase { get; }
        public int Generation { get; }
        public int RunGeneration { get; }
        public int PurchaseCommits { get; }
        public int SwordLevel { get; }
        public double Cost { get; }
        public bool Automatic { get; }
        public bool NewPurchase { get; }
        public bool RunStarted { get; }
        public bool MovementObserved { get; }
    }

    /// <summary>
    /// One sword purchase transaction. The receipt is captured before the
    /// unchanged purchase path and accepted only after a successful commit.
    /// </summary>
    public sealed class PortTutorialPurchase132
    {
        /// <summary>
        /// Holds the tracker, game, state, profile and generation at capture time, plus the sword
        /// level and upgrades-purchased count before buying. used marks the receipt as spent.
        /// </summary>
        internal PortTutorialPractice132 owner; internal PortGame game; internal PortState state; internal string profile; internal int generation, level, purchases; internal bool used;
    }

    public sealed class PortTutorialPractice132
    {
        PortGame game; PortState state; string profile; int generation, run, commits, startMoves;
        Vector2 origin; PortTutorialPhase132 phase; bool automatic, started, moved;
        /// <summary>
        /// Matches only the same PortGame and PortState references, in journey mode, with the save
        /// path resolving to the same full path ignoring case. Any exception counts as no match.
        /// </summary>
        bool Matches(PortGame current) { try { return current != null && game == current && state == current.State && current.IsJourney && string.Equals(profile, Path.GetFullPath(current.ProfileSavePath), StringComparison.OrdinalIgnoreCase); } catch (Exception) { return false; } }
        /// <summary>
        /// Losing the match resets the tracker, so switching game, state, mode or profile drops all
        /// progress and invalidates outstanding receipts.
        /// </summary>
        bool Bound(PortGame current) { if (Matches(current)) return true; if (game != null) Invalidate(); return false; }
        public bool IsBound(PortGame current) { return Matches(current); }
        /// <summary>
        /// Bumping generation is what makes receipts captured before the reset fail
        /// ObservePurchase.
        /// </summary>
        public void Invalidate() { generation++; game = null; state = null; profile = null; phase = PortTutorialPhase132.Inactive; run = commits = startMoves = 0; started = moved = automatic = false; origin = Vector2.zero; }
        public bool Bind(PortGame current, bool isAutomatic)
        {
            // Every call starts from a clean reset. An automatic binding with journeyIntroVersion
            // other than 1 returns false but leaves the game bound with phase Inactive. Otherwise
            // automatic runs start at Arrival while the sword is below level 2, and everything
            // else starts at Complete.
            Invalidate(); try { if (current == null || current.State == null || !current.IsJourney) return false;
                game = current; state = current.State; profile = Path.GetFullPath(current.ProfileSavePath); automatic = isAutomatic;
                if (isAutomatic && current.State.journeyIntroVersion != 1) { automatic = false; return false; }
                phase = isAutomatic && current.Level("sword") < 2 ? PortTutorialPhase132.Arrival : PortTutorialPhase132.Complete; return true;
            } catch (Exception) { Invalidate(); return false; }
        }
        /// <summary>
        /// When the tracker does not match, a zeroed Inactive snapshot is returned that still
        /// carries the current generation.
        /// </summary>
        public PortTutorialSnapshot132 Snapshot(PortGame current) { return Matches(current) ? new PortTutorialSnapshot132(phase,generation,run,commits,current.Level("sword"),current.Cost("sword"),automatic,started,moved) : new PortTutorialSnapshot132(PortTutorialPhase132.Inactive,generation,0,0,0,0,false,false,false); }
        public bool Inspect(PortGame current)
        {
            // Allowed outside combat from Arrival, Purchase or PurchaseConfirmed; from
            // PurchaseConfirmed this moves back to Purchase.
            if (!Bound(current) || state.inCombat || phase != PortTutorialPhase132.Arrival && phase != PortTutorialPhase132.Purchase && phase != PortTutorialPhase132.PurchaseConfirmed) return false;
            phase = PortTutorialPhase132.Purchase; return true;
        }
        public bool Briefing(PortGame current)
        {
            if (!Bound(current) || state.inCombat) return false;
            // Repeat calls in MovementBriefing succeed without change. Entry is also allowed from
            // Purchase once at least one commit has been observed.
            if (phase == PortTutorialPhase132.MovementBriefing) return true;
            if (phase != PortTutorialPhase132.PurchaseConfirmed && phase != PortTutorialPhase132.HuntReady && (phase != PortTutorialPhase132.Purchase || commits <= 0)) return false;
            phase = PortTutorialPhase132.MovementBriefing; return true;
        }
        public bool Ready(PortGame current)
        {
            // Advances only once journeyIntroVersion is no longer 1 and no combat, pending choice
            // or auto combat is active.
            if (!Bound(current) || phase != PortTutorialPhase132.MovementBriefing || state.journeyIntroVersion == 1 || state.inCombat || state.pendingCombatChoice || state.autoCombat.active) return false;
            phase = PortTutorialPhase132.HuntReady; return true;
        }
        public PortTutorialPurchase132 CapturePurchase(PortGame current,string id)
        {
            // Returns null when the tutorial is inactive or unbound, when in combat, or when the
            // item is not the sword, so callers must handle a missing receipt.
            try { if (phase == PortTutorialPhase132.Inactive || !Bound(current) || id != "sword" || state.inCombat) return null;
                return new PortTutorialPurchase132 { owner = this, game = current, state = state, profile = profile, generation = generation, level = current.Level("sword"), purchases = state.achievementStats.upgradesPurchased };
            } catch (Exception) { return null; }
        }
        public bool ObservePurchase(PortGame current,string id,PortTutorialPurchase132 receipt,bool success)
        {
            // A receipt is accepted once, by this tracker, in the same generation and binding, and
            // only if the sword level and upgrade count each rose by exactly one. A receipt
            // captured at level 1 with 4 purchases needs level 2 and 5 purchases after the commit;
            // any other change rejects it.
            try { if (!Bound(current) || !success || id != "sword" || receipt == null || receipt.used || receipt.owner != this || receipt.generation != generation || receipt.game != current || receipt.state != state || receipt.profile != profile || current.Level("sword") != receipt.level+1 || state.achievementStats.upgradesPurchased != receipt.purchases+1) return false;
                // The commit is counted in any phase, but the phase only advances from Arrival or
                // Purchase.
                receipt.used = true; commits++; if (phase == PortTutorialPhase132.Arrival || phase == PortTutorialPhase132.Purchase) phase = PortTutorialPhase132.PurchaseConfirmed; return true;
            } catch (Exception) { return false; }
        }
        public void Combat(PortGame current,string evt)
        {
            if (!Bound(current)) return;
            // A hunt start outside pending choices and auto combat records the player's position
            // and movement-click count as the baseline for Tick. It also moves HuntReady,
            // HuntMovement or Complete into HuntMovement.
            if (evt == "Start" && state.inCombat && !state.pendingCombatChoice && !state.autoCombat.active) { run++; started = true; moved = false; origin = new Vector2(state.player.x, state.player.y); startMoves = state.movementClicks; if (phase==PortTutorialPhase132.HuntReady || phase==PortTutorialPhase132.HuntMovement || phase==PortTutorialPhase132.Complete) phase = PortTutorialPhase132.HuntMovement; }
            // Exit, death or boss victory ends the run. An unfinished movement step falls back to
            // HuntReady so the next start tries it again.
            if (evt == "Exit" || evt == "Death" || evt == "BossVictory") { started = false; if (phase==PortTutorialPhase132.HuntMovement) phase = PortTutorialPhase132.HuntReady; }
        }
        public bool Tick(PortGame current)
        {
            if (!Bound(current)) return false;
            // Completion also requires the player to be more than 16 units from the position
            // recorded when the hunt started.
            if (phase != PortTutorialPhase132.HuntMovement || !started || !state.inCombat || state.pendingCombatChoice || state.autoCombat.active || state.movementClicks >= startMoves || Vector2.Distance(origin, new Vector2(state.player.x, state.player.y)) <= 16) return false;
            moved = true; phase = PortTutorialPhase132.Complete; return true;
        }
    }

    public sealed class PortHealthPath179View : MonoBehaviour
    {
        internal Button Button; internal PortGame Owner; internal PortState State; internal RectTransform Root; internal string Profile, Language, Target; internal bool Journey; internal int Generation; internal UnityEngine.Events.UnityAction Route;
    }

    internal sealed class PortCampArrivalExamples195 : MonoBehaviour
    {
        /// <summary>
        /// ShowPage activates only the page at the given index; an index outside the array hides
        /// every page. SetPages opens on the first page.
        /// </summary>
        GameObject[] pages; internal void SetPages(params GameObject[] items) { pages = items; ShowPage(0); } internal void ShowPage(int page) { for (int i = 0; i < pages.Length; i++) pages[i].SetActive(i == page); }
    }

    internal sealed class PortRankRise194 : MonoBehaviour
    {
        /// <summary>
        /// Play supplies the label that Update animates and restarts the timer from now.
        /// </summary>
        Text label; Vector2 start; float began; internal void Play(Text text) { label = text; start = text.rectTransform.anchoredPosition; began = Time.unscaledTime; }
        void Update()
        {
            // Over 0.9 s the label rises 27 units on a smoothstep curve while alpha falls as 1 -
            // age³, then the whole GameObject is destroyed.
            float age = (Time.unscaledTime - began) / .9f; if (age >= 1) { Destroy(gameObject); return; }
            label.rectTransform.anchoredPosition = start + Vector2.up * 27f * Mathf.SmoothStep(0,1,age);
            var color = PortWidgets.Amber; color.a = 1-Mathf.Pow(age,3); label.color = color;
        }
    }
}
