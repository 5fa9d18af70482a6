/*
 * Adds live detail to the title landscape as a single mesh. Lanterns glow with flicker and rising
 * sparks, four small triangle clusters drift across and fade, and five soft pale bands sway low in
 * the frame. The same update also slowly pans and scales the landscape and sweeps a highlight
 * across the title. AnimateLandscape must be called first, since Update does nothing until it sets
 * the target. The landscape's UV points are mapped through the same cover crop the opening uses,
 * so the effects line up with the art.
 */
using UnityEngine; using UnityEngine.UI;
namespace AlbeTec
{
    public sealed class PortOpeningAtmosphere200 : MaskableGraphic
    {
        /// <summary>
        /// These are lantern positions in the landscape texture's UV space.
        /// </summary>
        static readonly Vector2[] Lanterns = {
            new Vector2(.559f,.416f),new Vector2(.603f,.534f),new Vector2(.929f,.447f)
        };
        RectTransform world; Texture landscape; PortShape titleGlint; float glintLength,clock,nextFrame,started;
        internal float Clock => clock;
        internal void AnimateLandscape(RectTransform target,Texture art){raycastTarget=false;world=target;landscape=art;started=Time.unscaledTime;}
        internal void AnimateTitle(PortShape highlight,float width){titleGlint=highlight;glintLength=width;}
        void Update()
        {
            // Animation is limited to one step every 0.031 s, about 32 per second, and the mesh is
            // rebuilt only on those steps.
            if(!world||Time.unscaledTime<nextFrame)return; nextFrame=Time.unscaledTime+.031f;clock=Time.unscaledTime-started;
            // The landscape breathes between scale 1.025 and 1.045 and drifts up to 8 units
            // sideways and 5 units vertically.
            world.localScale=Vector3.one*(1.035f+.01f*Mathf.Sin(clock*.19f));world.anchoredPosition=new Vector2(Mathf.Sin(clock*.19f)*8f,Mathf.Sin(clock*.23f)*5f);
            // The highlight crosses the title width minus 52 every 1 / 0.30 ≈ 3.3 s. Its alpha
            // peaks at 0.76 halfway across and falls to 0 at both ends.
            if(titleGlint){ float sweep=Mathf.Repeat(clock*.30f,1);titleGlint.rectTransform.anchoredPosition=new Vector2(Mathf.Max(0,glintLength-52)*sweep,-127);var color=titleGlint.color;color.a=.76f*Mathf.Sin(sweep*Mathf.PI);titleGlint.color=color;titleGlint.SetVerticesDirty();}
            SetVerticesDirty();
        }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            // Nothing is drawn until a landscape is set or while the rect is smaller than one
            // unit.
            mesh.Clear();Rect bounds=rectTransform.rect;if(!landscape||bounds.width<1||bounds.height<1)return;
            Rect visible=PortOpening200.Cover(bounds,landscape,1,Vector2.zero);
            // Turns a texture UV into a local position inside this rect, using the visible crop.
            Vector2 At(Vector2 uv)=>new Vector2(bounds.xMin+(uv.x-visible.x)/visible.width*bounds.width,bounds.yMin+(uv.y-visible.y)/visible.height*bounds.height);
            for(int i=0;i<Lanterns.Length;i++){
                // Sizes scale with the rect height relative to 900. The second lantern is drawn at
                // 56% of the size of the others.
                Vector2 point=At(Lanterns[i]);float scale=bounds.height/900*(i==1?.56f:1);
                // Flicker ranges from 0.44 up to 1.0.
                float flame=.72f+.18f*Mathf.Sin(clock*8+i)+.10f*Mathf.Sin(clock*13-i);
                Glow(mesh,point,new Vector2(67,57)*scale,new Color(1,.56f,.12f,.35f*flame));Glow(mesh,point,new Vector2(19,26)*scale,new Color(1,.8f,.3f,.38f*flame));
                for(int particle=0;particle<8;particle++){
                    // Each of the eight sparks cycles from 0 to 1 at a slightly different speed
                    // and phase. Sparks rise up to 80 + 4 × particle units, scaled by lantern
                    // size, and sway sideways as they go.
                    float age=Mathf.Repeat(clock*(.32f+particle*.008f)+particle*.183f+i*.26f,1);
                    Vector2 offset=new Vector2(Mathf.Sin(age*7+particle+i)*age*47,age*(80+particle*4))*scale;
                    float alpha=Mathf.Sin(age*Mathf.PI)*(.56f+particle*.045f);Glow(mesh,point+offset,new Vector2(4.6f,5.8f)*scale,new Color(1,.47f,.12f,alpha*.6f));
                    Glow(mesh,point+offset,new Vector2(1.7f,2.5f)*scale,new Color(1,.83f,.39f,alpha));
                }
            }
            // One pass takes about 10.6 s, moving from UV x 0.84 to 0.41. The clusters fade in and
            // out so they are fully visible mid-pass.
            float travel=Mathf.Repeat(clock*.094f,1),shade=Mathf.Sin(travel*Mathf.PI);Color cloud=new Color(.10f,.093f,.079f,.84f*shade);
            for(int i=0;i<4;i++)
            {
                float lag=clock*(5.8f+i*.11f)-i*1.2f;Vector2 origin=At(new Vector2(.84f-.43f*travel+i*.035f,.78f+i*.023f+Mathf.Sin(lag*.44f)*.009f));
                // Clusters shrink from 11 to 8 units at a 900-high view. cross swings their outer
                // points up and down.
                float size=(11-i)*bounds.height/900f,cross=Mathf.Sin(lag)*size*.65f;
                Triangle(mesh,origin,origin+new Vector2(-size,cross),origin+new Vector2(-size*.42f,-size*.23f),cloud);
                Triangle(mesh,origin,origin+new Vector2(size*.6f,cross*.8f),origin+new Vector2(size*.31f,-size*.34f),cloud);
                Triangle(mesh,origin+new Vector2(-size*.28f,0),origin+new Vector2(size*.5f,-size*.2f),origin+new Vector2(size*.04f,-size*.42f),cloud);
            }
            for(int i=0;i<5;i++)
            {
                float x=.48f+Mathf.Sin(clock*.14f+i*1.9f)*.21f+i*.06f;
                Vector2 shadow=new Vector2(bounds.xMin+x*bounds.width,bounds.yMin+bounds.height*(.12f+i*.05f));
                Glow(mesh,shadow,new Vector2(bounds.width*.37f,bounds.height*.044f),new Color(.52f,.68f,.60f,.075f+(i%2)*.021f));
            }
        }
        /// <summary>
        /// Draws a fan of 12 triangles with a full-color center and 13 rim vertices at zero alpha.
        /// The first and last rim vertices coincide, which closes the ellipse. Vertex color
        /// interpolation then gives a soft radial falloff.
        /// </summary>
        internal static void Glow(VertexHelper mesh,Vector2 point,Vector2 radius,Color color)
        {
            int center=mesh.currentVertCount;mesh.AddVert(point,color,Vector2.zero);color.a=0;
            for(int i=0;i<=12;i++){float angle=i*(Mathf.PI*2/12);mesh.AddVert(point+new Vector2(Mathf.Cos(angle)*radius.x,Mathf.Sin(angle)*radius.y),color,Vector2.zero);if(i>0)mesh.AddTriangle(center,center+i,center+i+1);}
        }
        static void Triangle(VertexHelper mesh,Vector2 a,Vector2 b,Vector2 c,Color color)
        { int start=mesh.currentVertCount;mesh.AddVert(a,color,Vector2.zero);mesh.AddVert(b,color,Vector2.zero);mesh.AddVert(c,color,Vector2.zero);mesh.AddTriangle(start,start+1,start+2); }
    }
}
