/*
 * Shades the left side of its rect with a dark tint that fades to nothing toward the middle, and
 * never blocks input.
 */
using UnityEngine; using UnityEngine.UI;
namespace AlbeTec
{
    public sealed class PortWelcomeShade200 : MaskableGraphic
    {
        protected override void Awake(){base.Awake();raycastTarget=false;}
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();Rect r=rectTransform.rect;
            // Adds a bottom and a top vertex at x, so column k owns vertices 2k and 2k+1.
            void Column(float x,float alpha){Color c=new Color(.016f,.040f,.042f,alpha);mesh.AddVert(new Vector2(x,r.yMin),c,Vector2.zero);mesh.AddVert(new Vector2(x,r.yMax),c,Vector2.zero);}
            // Alpha falls from 0.85 at the left edge to 0.66 at 26% of the width and to 0 at 64%.
            // Past that point nothing is drawn.
            Column(r.xMin,.85f);Column(r.xMin+r.width*.26f,.66f);Column(r.xMin+r.width*.64f,0);
            // These two quads join the three columns.
            mesh.AddTriangle(0,1,2);mesh.AddTriangle(2,1,3);mesh.AddTriangle(2,3,4);mesh.AddTriangle(4,3,5);
        }
    }
}
