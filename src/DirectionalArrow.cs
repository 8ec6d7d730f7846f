/*
 * Shows an arrow shape stretched between two points. The shape, with or without a tail, is
 * requested in Init on the shipsbot layer and arrives through onArrowLoad. Until it arrives,
 * Visible reads false and SetStartAndEnd does nothing.
 */
using System;
using UnityEngine;
using Game;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;

public class DirectionalArrow : Disposable {
	private static Logger log = Log.GetLoggerForClass (typeof(DirectionalArrow));
	private GfxShape mArrowShape = null;

    public bool ValidLength { get { return mValidLength; } }

    bool mValidLength = false;
    private const float MIN_LENGTH = 150f;
    private const float MAX_LENGTH = 300f;
    public bool dullUnderMinLength = true;
    public float widthToHeightRatio = 0.5f;

	public void Init(bool tail = true){

		log.Info ("Init Directional Arrow");
			
		if( tail ){
			GameFactory.Inst.CreateShape("directionarrow", "shipsbot",  Call<GfxShape>.Make (onArrowLoad));
		}else{
			GameFactory.Inst.CreateShape("directionarrow_notail", "shipsbot",  Call<GfxShape>.Make (onArrowLoad)); 
		}
	}

	public override void Dispose()
	{
		log.Info ("Directional Arrow Disposed. Shape != null ", mArrowShape != null);
		base.Dispose();
		if( mArrowShape != null ) {
            mArrowShape.Dispose();
            mArrowShape = null;
        }
	}
	
	protected void onArrowLoad( GfxShape shape )
	{
		// A shape that arrives after Dispose is released at once instead of being kept.
		if( IsDisposed )
		{
			shape.Dispose();
			return;
		}
		log.Info("OnArrowLoaded");
		mArrowShape = shape;
		
	}

    public bool Visible
    {
        get { return mArrowShape != null && mArrowShape.Visible; }
        set
        {
            if (mArrowShape != null)
            {
                mArrowShape.Visible = value;
            }
        }
    }

	public void SetStartAndEnd( Vector2 start, Vector2 end )
	{
		if( mArrowShape == null ) return;
		Vector2 lineDiff = end-start;

		float magnitude = lineDiff.magnitude;
		// Below 150 units the arrow is marked invalid. If dullUnderMinLength is set it is drawn at
		// 30% alpha; otherwise it keeps whatever color it had.
		if(magnitude < MIN_LENGTH){
			if(dullUnderMinLength){
				mArrowShape.Color = new Color(1,1,1,0.3f);
			}
            mValidLength = false;
		}else{
			mArrowShape.Color = new Color(1,1,1,1);
            mValidLength = true;
		}
		
		// Longer lines are clamped to 300 along the same direction: start (0,0) to end (400,0)
		// draws to (300,0) with width 300 × 0.5 = 150.
		if(magnitude > MAX_LENGTH){
			magnitude = MAX_LENGTH;
			lineDiff.Normalize ();
			end.x = start.x + lineDiff.x * MAX_LENGTH;
			end.y = start.y + lineDiff.y * MAX_LENGTH;
			
		}
		mArrowShape.SetLine(start.x ,start.y ,end.x, end.y);
		mArrowShape.SetWidth(magnitude * widthToHeightRatio);

	}

}
