/*
 * Loops Brisato along the welcome trail on a twelve-second cycle: 4.8 s walking right, a pause,
 * then 4.8 s walking back mirrored and another pause. Update derives the foot point from the scene
 * size each frame. When frames.Select returns true, it resizes and places the sprite and a ground
 * shadow from that point.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>
    /// Walks Brisato back and forth along the welcome trail on a twelve-second loop.
    /// </summary>
    public sealed class PortWelcomeTrail196 : MonoBehaviour
    {
        internal Vector2 Foot { get; private set; }
        internal bool Walking { get { return frames.CurrentRow == 1; } }
        readonly PortActorFrames frames = new PortActorFrames();
        RectTransform scene; RawImage brisato; PortShape shadow; float start;
        internal void Build()
        {
            scene = (RectTransform)transform;
            shadow = PortWidgets.Shape(scene, "Brisato ground shadow", 0,0,1,1,new Color(.05f,.035f,.025f,.36f),new Color(.05f,.035f,.025f,.08f),10, default,0);
            brisato = PortWidgets.Picture(scene, "Brisato walking the trail", null, 0,0,1,1);
            start = Time.unscaledTime; Update();
        }
        void Update()
        {
            // The cycle splits into two 6 s halves, and back marks the second. At 7.2 s, phase is
            // 1.2 and progress 0.25, reversed to 0.75, so the foot sits at 81.5% of the width.
            if (brisato == null) return; float t = Time.unscaledTime, cycle = Mathf.Repeat(t-start, 12), phase=cycle%6; bool back = cycle>=6;
            float progress = Mathf.Clamp01(phase/4.8f); if (back) progress = 1-progress;
            float w = scene.rect.width, h = scene.rect.height;
            Foot = new Vector2(Mathf.Lerp(.65f,.87f,progress)*w,Mathf.Lerp(.81f,.78f,progress)*h);
            if (!frames.Select(phase < 4.8f, -1, t)) return;
            var cell = frames.DrawnCellRatio * (h * 0.175f);
            var foot = frames.TopLeftForFoot(Foot, cell, back);
            brisato.rectTransform.sizeDelta = cell; brisato.rectTransform.anchoredPosition = new Vector2(foot.x, -foot.y);
            frames.ApplySelected(brisato, back);
            // The shadow is 37% of the cell width, and its x offset of 18.5% is half that, which
            // centres it under the foot.
            shadow.rectTransform.sizeDelta = new Vector2(cell.x*.37f,cell.y*.075f);
            shadow.rectTransform.anchoredPosition = new Vector2(Foot.x-cell.x*.185f,-Foot.y+cell.y*.036f);
        }
    }
}
