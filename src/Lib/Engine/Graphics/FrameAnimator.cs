using Lib.Core;
using UnityEngine;
using Lib.Engine.Params;
using Lib.Core.Utils;

using Object = System.Object;

namespace Lib.Engine.Graphics {

   /// <summary>
   /// Steps through a frame-by-frame animation. FrameSpeed is the number of seconds per frame, and
   /// Loops equal to -1 means it repeats forever.
   /// </summary>
   public class FrameAnimator : SyviTia
   {
      public float TimeAccum;
      public int Loops;
      public float FrameSpeed;
      public bool OverrideFPS;
      public int NumFrames;
      public int CurrentFrame;
      public bool Finished;


      public FrameAnimator()
      {
         TimeAccum = 0f;
         CurrentFrame = 0;
         FrameSpeed = 15f;
      }

      public void Init(DisplayParams displayParams, int numFrames)
      {
         Loops = displayParams.FrameBitmapParams.Loops;
         FrameSpeed = displayParams.FrameBitmapParams.FrameSpeed;

         // A zero or negative speed would divide by zero in Update; 1000 seconds per frame
         // effectively holds the animation on its current frame.
         if (FrameSpeed <= 0.00001f)
         {
            FrameSpeed = 1000;
         }

         OverrideFPS = displayParams.FrameBitmapParams.FrameRateOverride;
         NumFrames = numFrames;
      }

      /// <summary>
      /// advance the frame animation for dt and return true if the animation has changed frame
      /// </summary>

      public bool Update(float dt)
      {
         bool animatorChanged = false;

         TimeAccum += dt;

         // has te timer expired?
         if (TimeAccum >= FrameSpeed)
         {
            float origTimeAccum = TimeAccum;

            // determine how many frames to advance, but don't do it yet
            // handles the slow frame rate situation, if say the FrameSpeed amount is 0.05 seconds
            // and the frame rate decreases below 20 frames per second
            int framesToAdvance = (int)(TimeAccum / FrameSpeed);

            // deduct those frames from the time accumulator
            TimeAccum -= (float)framesToAdvance * FrameSpeed;

            if (framesToAdvance > 0)
            {
               int origCurF = CurrentFrame;

               // now move it
               CurrentFrame += framesToAdvance;

               // handle animation loop conditions
               // i.e. what to do when the next frame would be beyond the last frame
               if (CurrentFrame >= NumFrames)
               {
                  if (Loops == -1)
                  {
                     // loop all the time, every time we exceed the frames,
                     // remain in the modulo
                     CurrentFrame = CurrentFrame % NumFrames;
                  }
                  else if (Loops > 1)
                  {
                     // not unlimited looping, but looping nevertheless
                     // decrease the number of loops and stay in the modulo range
                     Loops--;
                     CurrentFrame = CurrentFrame % NumFrames;
                  }
                  else
                  {
                     // force frame to be in animation
                     CurrentFrame = NumFrames - 1;

                     Finished = true;
                  }
               }

               animatorChanged = true;

               DebugUtils.Assert(CurrentFrame >= 0 && CurrentFrame < NumFrames, "Index invalid inside animator: ", CurrentFrame, "   count: ", NumFrames, "  frames elapsed: ", framesToAdvance, "   loops: ", Loops, "   origCurF: ", origCurF, "   origTimeAccum: ", origTimeAccum, "       dt: ", dt, "    FrameSpeed: ", FrameSpeed);
            }
         }

         return animatorChanged;
      }


   }

}// NS Lib.Engine.Graphics
