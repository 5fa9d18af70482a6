/*
 * Plays an 8.8-second opening sequence of three illustrated shots over the title screen, then
 * calls the completion callback once. Build creates the layers: a picture layer, an incoming layer
 * for crossfades, a motion overlay, a black fade, letterbox bars and a progress line. It also
 * starts an optional dawn cue that lowers the title music. Update advances one elapsed clock, and
 * Draw derives every layer from that clock. The title controls stay non-interactive until
 * OnDisable restores them together with the music volume.
 */
using System; using UnityEngine; using UnityEngine.UI;
namespace AlbeTec
{
    public sealed class PortOpening200 : MonoBehaviour
    {
        /// <summary>
        /// Shots begin at 0, 2.9 and 6 s, and the sequence ends at 8.8. The next shot fades in over
        /// the last 0.72 s before its start.
        /// </summary>
        static readonly float[] Starts = { 0, 2.9f, 6, 8.8f }; const float End = 8.8f, Fade = .72f; static Texture2D[] plates;
        RawImage front, arriving; CanvasGroup pictures, titleControls; Image black, progress; PortIntroMotion201 motion; RectTransform upper, lower;
        AudioSource score, titleMusic; Action completed; float originalMusicVolume;
        /// <summary>
        /// The plates are loaded once and shared by all instances.
        /// </summary>
        static Texture2D[] Plates => plates ?? (plates = new[] { Resources.Load<Texture2D>("Redesign/Opening200/vista"), Resources.Load<Texture2D>("Redesign/Opening200/trace"), Resources.Load<Texture2D>("Redesign/welcome-trail196") });
        internal static bool HasIllustrations => Plates[0] && Plates[1] && Plates[2];
        internal int Shot { get; private set; } internal float Elapsed => elapsed; internal Rect CameraWindow => front.uvRect; internal bool ScorePlaying => score && score.isPlaying;
        internal void Build(Action onFinished, AudioSource music, CanvasGroup controls)
        {
            completed=onFinished; titleControls=controls; if(titleControls)titleControls.interactable=false;
            var frame=PortWidgets.Fill(transform,"Cinematic pictures200"); pictures=frame.gameObject.AddComponent<CanvasGroup>();
            front=Layer(frame,"Opening shot200"); arriving=Layer(frame,"Incoming shot200");
            motion=PortWidgets.Fill(frame,"Intro motion201").gameObject.AddComponent<PortIntroMotion201>();
            black=PortWidgets.Fill(frame,"Intro fade200").gameObject.AddComponent<Image>(); black.raycastTarget=false;
            upper=Bar(frame,"Top letterbox200",true); lower=Bar(frame,"Bottom letterbox200",false);
            // With anchorMax at (0,0), the bar's width comes only from sizeDelta, which Draw grows
            // from 0 up to the full width.
            progress=Bar(frame,"Intro progress200",false).GetComponent<Image>(); progress.color=new Color(.88f,.63f,.30f,.86f); progress.rectTransform.anchorMax=new Vector2(0,0); progress.rectTransform.sizeDelta=new Vector2(0,2);
            // The dawn cue is only loaded when a music source is given, so the ducking in Draw has
            // something to restore.
            var dawn=music?Resources.Load<AudioClip>("Redesign/Opening200/dawn-cue"):null;
            if(dawn!=null){ titleMusic=music; originalMusicVolume=music.volume; score=gameObject.AddComponent<AudioSource>(); score.playOnAwake=false; score.clip=dawn; score.volume=.44f; score.Play(); }
            Draw();
        }
        static RawImage Layer(RectTransform frame,string name)
        {
            var result=PortWidgets.Fill(frame,name).gameObject.AddComponent<RawImage>(); result.raycastTarget=false; return result;
        }
        static RectTransform Bar(RectTransform frame,string name,bool top)
        {
            var rect=PortWidgets.Rect(frame,name,0,0,0,0); float edge=top?1:0; rect.anchorMin=new Vector2(0,edge); rect.anchorMax=new Vector2(1,edge); rect.pivot=new Vector2(0,edge);
            var image=rect.gameObject.AddComponent<Image>(); image.color=new Color(.014f,.022f,.021f); image.raycastTarget=false; return rect;
        }
        void Update()
        {
            // Each frame adds at most 0.1 s, so a long hitch slows the sequence instead of
            // skipping shots.
            if(completed==null)return; elapsed=Mathf.Min(End,elapsed+Mathf.Min(.1f,Time.unscaledDeltaTime)); Draw(); if(elapsed<End)return;
            // The callback is cleared before it is called, so it runs only once even if it
            // disables or rebuilds this object.
            var finished=completed; completed=null; finished();
        }
        float elapsed;
        void Draw()
        {
            // During the 0.72 s before the next shot starts, that shot is drawn on the incoming
            // layer. For example, at 2.5 s shot 0 is showing and shot 1 is fading in with
            // SmoothStep((2.5 - 2.9 + 0.72) / 0.72 ≈ 0.44).
            Shot=elapsed<Starts[1]?0:elapsed<Starts[2]?1:2; Paint(front,Shot); float next=Starts[Shot+1]; bool showing=Shot<2&&elapsed>=next-Fade;
            arriving.enabled=showing; if(showing){Paint(arriving,Shot+1);arriving.color=new Color(1,1,1,Mathf.SmoothStep(0,1,(elapsed-next+Fade)/Fade));}
            // The motion overlay eases in over 0.42 s after each later shot begins. It also fades
            // out as the incoming picture takes over.
            float emphasis=Shot>0?Mathf.SmoothStep(0,1,(elapsed-Starts[Shot])/.42f):1; float incomingMotion=showing?1-arriving.color.a:1;
            motion.Show(Shot,front.uvRect,elapsed,emphasis*incomingMotion);
            // The screen fades up from black over the first 0.48 s. The pictures fade out over the
            // last 0.68 s, and the letterbox bars, at 7.1% of the height each, retract over the
            // last 0.9 s.
            black.color=new Color(.014f,.022f,.021f,1-Mathf.SmoothStep(0,1,elapsed/.48f)); pictures.alpha=Mathf.SmoothStep(0,1,(End-elapsed)/.68f); Rect rect=((RectTransform)transform).rect; float amount=rect.height*.071f*Mathf.SmoothStep(0,1,(End-elapsed)/.9f);
            upper.sizeDelta=lower.sizeDelta=new Vector2(0,amount); progress.rectTransform.sizeDelta=new Vector2(rect.width*elapsed/End,2);
            // The title music drops to 14% of its volume over the first 0.24 s and rises back as
            // the pictures fade out.
            if(titleMusic)titleMusic.volume=originalMusicVolume*(1-.86f*pictures.alpha*Mathf.Clamp01(elapsed/.24f));
        }
        void Paint(RawImage layer,int shot)
        {
            var art=Plates[shot]; if(layer.texture!=art)layer.texture=art;
            // For shots after the first, the move starts when the crossfade starts, so the picture
            // is already moving as it appears.
            float t=Mathf.InverseLerp(shot==0?0:Starts[shot]-Fade,Starts[shot+1],elapsed);float e=Mathf.SmoothStep(0,1,t);
            // Shot 1 zooms out from 1.13 to 1.05, and the other shots zoom in from 1.03 to 1.13,
            // each drifting by about 2% of the texture.
            float zoom=shot==1?Mathf.Lerp(1.13f,1.05f,e):Mathf.Lerp(1.03f,1.13f,e);Vector2 shift=new Vector2((shot==1?-.021f:.023f)*e,(shot==2?-.019f:.014f)*e);
            layer.uvRect=Cover(((RectTransform)layer.transform).rect,art,zoom,shift);
        }
        internal static Rect Cover(Rect view,Texture image,float zoom,Vector2 shift)
        {
            // Gives the UV crop that fills the view without stretching. For example, a 16:9 view
            // on 3:2 art at zoom 1 gives w = 1 and h ≈ 0.844.
            float aspect=view.width/Mathf.Max(1,view.height),art=(float)image.width/image.height; float w=Mathf.Min(1,aspect/art)/zoom,h=Mathf.Min(1,art/Mathf.Max(.01f,aspect))/zoom;
            // The crop is centered and shifted, then clamped so it never reads outside the
            // texture. In the example, y is 0.078.
            return new Rect(Mathf.Clamp((1-w)*.5f+shift.x,0,1-w),Mathf.Clamp((1-h)*.5f+shift.y,0,1-h),w,h);
        }
        /// <summary>
        /// Disabling early drops the callback, so the sequence never reports completion. It also
        /// stops the cue and puts the music volume and controls back as they were.
        /// </summary>
        void OnDisable(){completed=null;if(score)score.Stop();if(titleMusic)titleMusic.volume=originalMusicVolume;if(titleControls)titleControls.interactable=true;}
    }
}
