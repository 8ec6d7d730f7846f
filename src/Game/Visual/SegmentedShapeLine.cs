/*
 * Draws a straight line as a chain of equal-length shapes, all copies of one shape that is loaded
 * through a callback. Until that callback runs, Draw does nothing and Visible only records the
 * flag. Once loaded, Draw splits the start-to-end span evenly and sets each shape's line in
 * display coordinates.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Game.Entity;

namespace Game.Visual
{
	public class SegmentedShapeLine : Disposable
	{
		private List<GfxShape> mShapes;
		private int mNumSegments;
		private bool mVisible = true;

		public SegmentedShapeLine( string url, string viewport, int 
			numSegments)
		{
			mNumSegments = numSegments;
			Singleton<GameFactory>.Inst.CreateShape(url, viewport, Call<GfxShape>.Make(OnShapeLoad));
		}

		public bool Visible
		{
			get { return mVisible; }
			set
			{
				mVisible = value;
				if(mShapes != null)
				{
					for(int i=0; i<mShapes.Count; i++)
					{
						mShapes[i].Visible = value;
					}
				}
			}
		}

		override public void Dispose()
		{
			SafeDisposeAndClear<GfxShape>(mShapes);
			base.Dispose();
		}

		/// <summary>
		/// A reload disposes the previous shapes first. The new list is the loaded shape plus
		/// numSegments-1 clones, all hidden, so a Visible value set before loading is replaced by
		/// false.
		/// </summary>
		private void OnShapeLoad(GfxShape shape)
		{
			SafeDisposeAndClear<GfxShape>(mShapes);

			mShapes = new List<GfxShape>(mNumSegments);

			mShapes.Add(shape);
			for(int i=0; i<mNumSegments-1; i++)
			{
				mShapes.Add(shape.Clone());
			}

			Visible = false;

		}

		public void Draw(Vector2 start, Vector2 end)
		{
			if(mShapes != null && mShapes.Count > 1)
			{
				float px = 0;
				float py = 0;

				// Number of points, one more than shapes; 3 shapes give points at t = 0, 1/3, 2/3,
				// 1, and shape ii-1 spans points ii-1 to ii. With numSegments of 1 or less there
				// is a single shape and Draw does nothing.
				int segments = mShapes.Count + 1;

				CommonView view = Singleton<RootView>.Inst.CurrentView;

				for(int ii=0; ii<segments; ii++)
				{
					float nx = Mathf.Lerp(start.x, end.x, (float)ii/(float)(segments-1));
					float ny = Mathf.Lerp(start.y, end.y, (float)ii/(float)(segments-1));

					if(ii > 0)
					{
						GfxShape shape = mShapes[ii-1];
						
						Vector2 ds, de;
						
						view.ToDisplayPos(px, py, out ds.x, out ds.y);
						view.ToDisplayPos(nx, ny, out de.x, out de.y);
						
						shape.SetLine(ds, de);
					}

					px = nx;
					py = ny;
				}
			}
		}
	}
}
