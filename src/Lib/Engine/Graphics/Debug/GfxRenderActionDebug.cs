/*
 * Queues debug lines, filled triangles and text labels during a frame and draws them later. The
 * Add methods only append to three lists. Render draws the queued triangles and then the lines
 * through Unity's immediate-mode GL API, and OnGUI draws the queued labels with GUI.Label. Each
 * list is cleared right after it is drawn, so callers must re-add their shapes every frame before
 * the draw calls. Circles, spheres, boxes, curves and graphs are broken into plain segments or
 * triangle pairs at the moment they are added.
 */
namespace Lib.Engine.Graphics.Debug {

    using System.Collections.Generic;
    using UnityEngine;
    using Lib.Core.Logging;
    using Lib.Core.Math;
    using Lib.Core.Utils;
    using Lib.Core.Data;
    using Lib.Core.Process;

    /// <summary>
    /// Collects debug primitives and text and renders them.
    /// </summary>
    public class GfxRenderActionDebug : Lib.Core.Process.Disposable {
        
        #region Types

        /// <summary>
        /// One queued segment stored as six floats plus a color; 2D segments lie in the z = 0
        /// plane.
        /// </summary>
        protected struct DebugLine {
            public float StartX;
            public float StartY;
            public float StartZ;
            public float EndX;
            public float EndY;
            public float EndZ;
            public Color32 Color;

            public DebugLine( float startx, float starty, float endx, float endy, Color32 col ) {
                StartX = startx;
                StartY = starty;
                StartZ = 0;
                EndX = endx;
                EndY = endy;
                EndZ = 0;
                Color = col;
            }

            /// <summary>
            /// Chains to the 2D constructor so every field is assigned, then overwrites the two
            /// depth values it set to zero.
            /// </summary>
            public DebugLine( float startx, float starty, float startz, float endx, float endy, float endz, Color32 col ) : this( startx, starty, endx, endy, col ) {
                StartZ = startz;
                EndZ = endz;
            }
        }

        protected struct DebugTriangle {
            public Vector3 P0;
            public Vector3 P1;
            public Vector3 P2;
            public Color32 Color;
        }

        /// <summary>
        /// One queued label; Area holds either pixel positions or normalized view coordinates, as
        /// chosen by PixelCoordinates and converted in OnGUI.
        /// </summary>
        protected struct DebugText {
            public Rect Area;
            public string Text;
            public bool PixelCoordinates;
        }
        #endregion

        #region Fields
        static Logger log = Log.GetLoggerForClass(typeof(GfxRenderActionDebug));
        /// <summary>
        /// Render consumes and empties the line and triangle queues, and OnGUI consumes and empties
        /// the text queue.
        /// </summary>
        protected List<DebugLine> mLines = new List<DebugLine>();
        protected List<DebugTriangle> mTris = new List<DebugTriangle>();
        protected List<DebugText> mText = new List<DebugText>();

        protected Material mLineMaterial;
        private GUIStyle mGUIStyleDebug;
        #endregion

        #region Ctor/Dtor
        public GfxRenderActionDebug() {

            // The built-in colored shader draws vertex colors without textures. The settings below
            // make it alpha-blended and double-sided, stop it writing depth and make it always
            // pass the depth test, so debug shapes show on top of scene geometry. HideAndDontSave
            // keeps the material out of saved scenes, and Dispose destroys it explicitly.
            mLineMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
            mLineMaterial.hideFlags = HideFlags.HideAndDontSave;
            mLineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mLineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mLineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mLineMaterial.SetInt("_ZWrite", 0);
            mLineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);

            mGUIStyleDebug = new GUIStyle();
            mGUIStyleDebug.fontStyle = FontStyle.Bold;
            // The font size is 11 divided by the quality multiplier, truncated to an int; for
            // example, a multiplier of 0.5 gives size 22.
            mGUIStyleDebug.fontSize = (int)(11.0f / (Singleton<GfxQualitySettings>.Inst.ExtaMinZoomMultiplier));
            mGUIStyleDebug.normal.textColor = Color.yellow;
        }
        /// <summary>
        /// Destroys the shared material; Render uses it whenever anything is queued, so Render must
        /// not run after this.
        /// </summary>
        public override void Dispose() {
            Object.Destroy(mLineMaterial);
            mLineMaterial = null;
            base.Dispose();
        }
        #endregion

        #region Methods
        /// <summary>
        /// These values are used only by AddGraph; the background, ticks and target line are partly
        /// transparent so the data line stays readable.
        /// </summary>
        static Color32 mGraphBackgroundColor = new Color32(30, 30, 30, 150);
        static Color32 mGraphAxisColor = new Color32(0, 155, 0, 180);
        static Color32 mGraphRangeColor = new Color32(255, 0, 0, 130);
        static Color32 mGraphTickColor = new Color32(0, 200, 0, 70);
        static Color32 mGraphLineColor = new Color32(0, 255, 255, 255);
        static float mGraphInsidePercent = 0.9f;

        public void AddTriangle( Vector3 p0, Vector3 p1, Vector3 p2, Color32 col ) {
            DebugTriangle tri = new DebugTriangle();
            tri.P0 = p0;
            tri.P1 = p1;
            tri.P2 = p2;
            tri.Color = col;
            mTris.Add( tri );
        }
        /// <summary>
        /// Treats p0 and p1 as opposite corners and splits the rectangle into two triangles.
        /// Example: p0 = (0,0,0) and p1 = (10,5,0) give the other corners (10,0,0) and (0,5,0), and
        /// the triangles (0,0,0)-(10,0,0)-(0,5,0) and (0,5,0)-(10,0,0)-(10,5,0).
        /// </summary>
        public void AddQuad( Vector3 p0, Vector3 p1, Color32 col ) {
            Vector3 p0p1 = new Vector3( p1.x, p0.y, p1.z );
            Vector3 p1p0 = new Vector3( p0.x, p1.y, p0.z );
            AddTriangle(p0, p0p1, p1p0, col );
            AddTriangle(p1p0, p0p1, p1, col );
        }

        // line 2d
        public void AddLine2D( float startx, float starty, float endx, float endy, Color32 col ) {
            DebugLine line = new DebugLine( startx, starty, endx, endy, col );
            mLines.Add( line );
        }
        public void AddLine2D( Vector2 start, Vector2 end, Color32 col ) {
            DebugLine line = new DebugLine(start.x, start.y, end.x, end.y, col );
            mLines.Add( line );
        }

        // line 3d
        public void AddLine3D( float startx, float starty, float startz, float endx, float endy, float endz, Color32 col ) {
            DebugLine line = new DebugLine( startx, starty, startz, endx, endy, endz, col );
            mLines.Add( line );
        }
        public void AddLine3D( Vector3 start, Vector3 end, Color32 col ) {
            DebugLine line = new DebugLine(start.x, start.y, start.z, end.x, end.y, end.z, col );
            mLines.Add( line );
        }

        // primitives
        public void AddCircle( float centerX, float centerY, float radius, int segments, Color32 col ) {
            AddEllipse( centerX, centerY, radius, radius, segments, col );
        }
        public void AddSphere( Vector3 center, float radius, int segments, Color32 col ) {
            AddSphere( center.x, center.y, center.z, radius, segments, col );
        }
        public void AddSphere( float centerX, float centerY, float centerZ, float radius, int segments, Color32 col ) {
            // Draws three wire circles of the same radius around the center, one in each of the
            // XY, XZ and YZ planes, each made of segments chords. With segments at zero the loop
            // does not run and nothing is added.
            float sliceArc = ( Mathf.PI * 2.0f ) / segments;
            float angle = sliceArc;
            // The previous unit-circle point starts at angle zero, (sin 0, cos 0) = (0, 1), and
            // each pass draws a chord from it to the next angle. Example with segments = 4 and
            // radius r: the XY circle visits (0,r), (r,0), (0,-r), (-r,0) and back to about (0,r).
            float lx = 0.0f;
            float ly = 1.0f;
            for ( int i = 0; i < segments; ++i ) {
                float sin = Mathf.Sin( angle );
                float cos = Mathf.Cos( angle );
                angle += sliceArc;

                float ex = lx * radius;
                float ey = ly * radius;
                float sx = sin * radius;
                float sy = cos * radius;

                DebugLine lineXY = new DebugLine(centerX + ex, centerY + ey, centerZ, centerX + sx, centerY + sy, centerZ, col );
                DebugLine lineXZ = new DebugLine(centerX + ex, centerY, centerZ + ey, centerX + sx, centerY, centerZ + sy, col );
                // Each plane maps the same unit-circle pair onto a different pair of axes, so all
                // three circles share the angle steps.
                DebugLine lineYZ = new DebugLine(centerX, centerY + ex, centerZ + ey, centerX, centerY + sx, centerZ + sy, col );
                mLines.Add( lineXY );
                mLines.Add( lineXZ );
                mLines.Add( lineYZ );
                lx = sin;
                ly = cos;
            }
        }
        /// <summary>
        /// Outlines an axis-aligned ellipse in the z = 0 plane with segments chords, starting at
        /// the top point (centerX, centerY + radiusY). The negated sine moves x to the negative
        /// side first. With segments = 4 the points go top, left, bottom, right and back to top.
        /// </summary>
        public void AddEllipse( float centerX, float centerY, float radiusX, float radiusY, int segments, Color32 col ) {
            float sliceArc = ( Mathf.PI * 2.0f ) / segments;
            float angle = sliceArc;
            float lx = centerX;
            float ly = radiusY + centerY;
            for ( int i = 0; i < segments; ++i ) {
                float x = -Mathf.Sin( angle ) * radiusX + centerX;
                float y = Mathf.Cos( angle ) * radiusY + centerY;
                angle += sliceArc;
                DebugLine line = new DebugLine(lx, ly, x, y, col );
                mLines.Add( line );
                lx = x;
                ly = y;
            }
        }
        /// <summary>
        /// dir is not normalized here, so the segment is length times the length of dir.
        /// </summary>
        public void AddRay( float startX, float startY, float dirX, float dirY, float length, Color32 col ) {
            float endX = startX + dirX * length;
            float endY = startY + dirY * length;
            DebugLine line = new DebugLine( startX, startY, endX, endY, col );
            mLines.Add( line );
        }
        public void AddRay2D( Vector2 start, Vector2 dir, float length, Color32 col ) {
            AddRay( start.x, start.y, dir.x, dir.y, length, col );
        }

        // box
        public void AddBox2D( float x, float y, float w, float h, Color32 col ) {
            // x,y is one corner and w,h extend from it; four separate segments are queued, with
            // the shared corners repeated.
            DebugLine top = new DebugLine( x, y, x + w, y, col );
            DebugLine side1 = new DebugLine( x, y,  x, y + h, col );
            DebugLine side2 = new DebugLine( x, y + h,  x + w, y + h, col );
            DebugLine side3 = new DebugLine( x + w, y, x + w, y + h, col );
            mLines.Add( top );
            mLines.Add( side1 );
            mLines.Add( side2 );
            mLines.Add( side3 );
        }
        /// <summary>
        /// Queues the same four-sided outline as AddBox2D, lying in the plane of constant z with no
        /// depth extent.
        /// </summary>
        public void AddBox3D( float x, float y, float z, float w, float h, Color32 col ) {
            DebugLine top = new DebugLine( x, y, z, x + w, y, z, col );
            DebugLine side1 = new DebugLine( x, y,  z, x, y + h,  z, col );
            DebugLine side2 = new DebugLine( x, y + h, z,  x + w, y + h, z, col );
            DebugLine side3 = new DebugLine( x + w, y, z, x + w, y + h, z, col );

            mLines.Add( top );
            mLines.Add( side1 );
            mLines.Add( side2 );
            mLines.Add( side3 );
        }
        public void AddBox3D( Vector3 pos, float w, float h, Color32 col ) {
            AddBox3D( pos.x, pos.y, pos.z, w, h, col );
        }
        public void AddBox2DArea( Rect area, Color32 col ) {
            AddBox2D( area.x, area.y, area.width, area.height, col );
        }

        /// <summary>
        /// Samples the curve at n = 0, step, 2*step and so on while n stays below 1, and joins
        /// consecutive samples with 2D lines; the first sample only seeds the previous point. With
        /// renderPoints, each control point also gets a 6 by 6 box centered on it. A null curve
        /// adds nothing.
        /// </summary>
        public void AddHermite2d( Hermite2d curve, Color32 col, bool renderPoints = false, float step = 0.1f ) {
            if ( curve != null ) {
                float lx = 0.0f;
                float ly = 0.0f;
                for ( float n = 0; n < 1; n += step ) {
                    var pos = curve.Evaluate( n );
                    if ( n > 0 ) {
                        AddLine2D( lx, ly, pos.x, pos.y, col );
                    }
                    lx = pos.x;
                    ly = pos.y;
                }
                if ( renderPoints ) {
                    for ( int i = 0; i < curve.Points.Count; ++i ) {
                        AddBox2D( curve.Points[i].x - 3, curve.Points[i].y - 3, 6, 6, col );
                    }
                }
            }
        }

        /// <summary>
        /// Draws a line graph of a ring buffer inside area: background quad, axes, tick lines, data
        /// line and target line. Values map linearly, with 0 on the inset's lower y edge and yRange
        /// on its upper y edge; values outside that range plot outside it.
        /// </summary>
        public void AddGraph( CircularBuffer<float> data, Rect area, float yRange, float yRangeTick, float yTarget ) {
            AddQuad( new Vector3( area.x, area.y, 0 ), new Vector3( area.xMax, area.yMax, 0 ), mGraphBackgroundColor );
            // Axes and data use a rectangle scaled by mGraphInsidePercent so they stay clear of
            // the background edges.
            Rect inside = RectUtils.CenterScaled( area, mGraphInsidePercent );
            AddLine2D( inside.x, inside.y, inside.xMax, inside.y, mGraphAxisColor );   // x axis
            AddLine2D( inside.x, inside.y, inside.x, inside.yMax, mGraphAxisColor );   // y axis

            // Ticks start one step above zero and stop before yRange; yRangeTick must be positive
            // for the loop to end. Example: yRange = 60 and yRangeTick = 20 give ticks at 20 and
            // 40, a third and two thirds up the inset.
            for ( float n = yRangeTick; n < yRange; n += yRangeTick ) {
                float y = inside.y + ( n / yRange ) * inside.height;
                AddLine2D( inside.x, y, inside.xMax, y, mGraphTickColor );
            }

            bool first = true;
            float lastX = inside.xMax;
            // The full buffer capacity, not the current count, spans the inset width, and plotting
            // starts at the right edge and steps left once per sample in enumeration order.
            // Example: an inset 90 wide with bufferSize 30 gives 3 units per sample.
            float spacing = inside.width / data.bufferSize;
            float lastY = 0.0f;

            foreach ( var n in data ) {
                float y = inside.y + ( n / yRange ) * inside.height;
                // The first sample only records its height; each later sample adds a segment from
                // the previous point to a point one spacing further left.
                if ( first == false ) {
                    mLines.Add( new DebugLine( lastX, lastY, lastX - spacing, y, mGraphLineColor ) );
                }
                first = false;
                lastY = y;
                lastX -= spacing;
            }

            // target line
            float yr1 = inside.y + ( yTarget / yRange ) * inside.height;
            // The target uses the same scaling as the data, so yTarget = yRange lands on the
            // inset's upper edge.
            AddLine2D( inside.x, yr1, inside.xMax, yr1, mGraphRangeColor );
        }

        /// <summary>
        /// Only queues the label; the next repaint in OnGUI draws it and then drops it.
        /// </summary>
        public void AddText(string text, float posx, float posy, float width, float height, bool pixelCoordinates = false) {
            mText.Add( new DebugText() {
                Area = new Rect(posx, posy, width, height),
                Text = text,
                PixelCoordinates = pixelCoordinates});
        }

        /// <summary>
        /// Draws all triangles in one GL.TRIANGLES batch, then all lines in one GL.LINES batch,
        /// each after activating the material's first pass, so lines cover triangles. The matrix
        /// push and pop leave matrices unchanged, so vertices use whatever matrices are current at
        /// the call.
        /// </summary>
        public void Render() {
            int trisCount = mTris.Count;
            if (trisCount > 0) {
                mLineMaterial.SetPass( 0 );
                GL.PushMatrix();
                GL.Begin( GL.TRIANGLES );
                for ( int i = 0; i < trisCount; i++ ) {
                    var tri = mTris[i];
                    // GL.Color applies to the vertices that follow, so each shape keeps its own
                    // color within the batch.
                    GL.Color( tri.Color );
                    GL.Vertex3( tri.P0.x, tri.P0.y, tri.P0.z );
                    GL.Vertex3( tri.P1.x, tri.P1.y, tri.P1.z );
                    GL.Vertex3( tri.P2.x, tri.P2.y, tri.P2.z );
                }
                GL.End();
                GL.PopMatrix();
                mTris.Clear();
            }         

            int linecount = mLines.Count;
            if ( linecount > 0 ) {
                mLineMaterial.SetPass( 0 );
                GL.PushMatrix();
                GL.Begin( GL.LINES );
                for ( int i = 0; i < linecount; i++ ) {
                    var line = mLines[i];
                    GL.Color( line.Color );
                    GL.Vertex3( line.StartX, line.StartY, line.StartZ );
                    GL.Vertex3( line.EndX, line.EndY, line.EndZ );
                }
                GL.End();
                GL.PopMatrix();
                mLines.Clear();
            }         
        }
        #endregion
        

        public void OnGUI() {
            // OnGUI can run several times per frame for different events; drawing and clearing
            // only on Repaint keeps a layout pass from dropping labels before they are drawn.
            if (Event.current.type != EventType.Repaint) return;
            int textcount = mText.Count;
            if (textcount > 0) {
                // Non-pixel labels use x from -aspect to aspect and y from -1 at the bottom to 1
                // at the top.
                float aspect = (float)Singleton<Gfx>.Inst.RenderWidth / (float)Singleton<Gfx>.Inst.RenderHeight;
                for ( int i = 0; i < textcount; i++ ) {
                    var txt = mText[i];
                    float x = txt.Area.x;
                    float y = txt.Area.y;
                    if (txt.PixelCoordinates == false) {
                        // Maps x from [-aspect, aspect] to [0, RenderWidth] and y from [-1, 1] to
                        // [RenderHeight, 0], because GUI rows grow downward. Example at 1920 by
                        // 1080: (0, 0) gives pixel (960, 540), and y = 1 gives row 0.
                        x = ((txt.Area.x + aspect) * Singleton<Gfx>.Inst.RenderWidth) / (2.0f * aspect);
                        y = ((-txt.Area.y + 1.0f) * Singleton<Gfx>.Inst.RenderHeight) * 0.5f;
                    }
                    GUI.Label(new Rect(x, y, txt.Area.width, txt.Area.height), txt.Text, mGUIStyleDebug);
                }
                mText.Clear();
            }         
        }

    }
}
