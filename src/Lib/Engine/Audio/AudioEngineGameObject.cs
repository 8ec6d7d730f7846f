/*
 * Creates the engine's channel objects and runs delayed sound callbacks as coroutines on this
 * component. CreateChannels clones a template holding an AudioSource and a SoundObject once per
 * channel and parents the clones here. Each delay overload waits with WaitForSeconds, then calls
 * back unless the request was marked through CancelledSound. The mark is cleared after every
 * delayed callback, so it covers at most one pending request.
 */
using Lib.Core.Components;
using System.Collections;
using UnityEngine;

namespace Lib.Engine.Audio
{
    public class AudioEngineGameObject : TaldevexBehaviour
    {
        SoundInitParams mCancelledSound;
        public SoundInitParams CancelledSound { set { mCancelledSound = value; } }

        public SoundObject[] CreateChannels(int num)
        {
            // The template only feeds Instantiate and is destroyed once the clones exist; with num
            // 0, empty arrays are returned.
            GameObject audioSource = new GameObject();
            audioSource.gameObject.AddComponent<AudioSource>();
            audioSource.gameObject.AddComponent<SoundObject>();

            GameObject[] audioSourceHolder = new GameObject[num];
            SoundObject[] audioObject = new SoundObject[num];

            for (int a = 0; a < num; a++)
            {
                audioSourceHolder[a] = GameObject.Instantiate(audioSource) as GameObject;
                audioSourceHolder[a].name = "AudioChannel_" + (a + 1);
                // Parenting under this object keeps the channels together; the engine destroys
                // each one itself on Dispose.
                audioSourceHolder[a].transform.parent = transform;
                audioObject[a] = audioSourceHolder[a].GetComponent<SoundObject>();
            }

            GameObject.Destroy(audioSource);

            return audioObject;
        }

        public delegate void SoundInitParamsDelayCallback(SoundInitParams sip, AudioClip clip);
        public void DelaySoundInitParam(SoundInitParams sip, AudioClip clip, SoundInitParamsDelayCallback callback, float time)
        {
            StartCoroutine(CallbackDelay(sip, clip, callback, time));
        }

        private IEnumerator CallbackDelay(SoundInitParams sip, AudioClip clip, SoundInitParamsDelayCallback callback, float time)
        {
            YieldInstruction timeDelay = new WaitForSeconds(time);
            yield return timeDelay;

            // Compares by reference. The mark is cleared whether or not it matched, so a cancel
            // set for one request is used up by whichever delayed callback finishes next.
            if (mCancelledSound == null || mCancelledSound != sip)
            {
                callback(sip, clip);
            }

            mCancelledSound = null;
        }

        public delegate void PlayInternalDelayCallback(SoundInitParams sip);
        public void DelaySoundInitParam(SoundInitParams sip, PlayInternalDelayCallback callback, float time)
        {
            StartCoroutine(CallbackDelay(sip, callback, time));
        }

        private IEnumerator CallbackDelay(SoundInitParams sip, PlayInternalDelayCallback callback, float time)
        {
            YieldInstruction timeDelay = new WaitForSeconds(time);
            yield return timeDelay;

            if (mCancelledSound == null || mCancelledSound != sip)
            {
                callback(sip);
            }

            mCancelledSound = null;
        }
    }
}
