/*
 * Animates a UILabel's text after Write. Update moves the effect one step each frame until it is
 * done, and IsTyping reports whether it is still running. Typewriter shows one more character per
 * frame with a trailing underscore. Decrypt shows random digits in place of the text and settles
 * one position per frame, from left to right.
 */
using System.Collections.Generic;
using Lib.Core.Components;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
    [RequireComponent (typeof (UILabel))]
    public class TypeWriterTextComponent : TaldevexBehaviour
    {
        public enum Style
        {
            Typewriter,
            Decrypt
        }

        public Style WriterStyle = Style.Decrypt;
        static List<char> CharList = new List<char>() { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        UILabel mTooltipLabel;
        bool mTyping;
        string targetString;
        string currentString;
        List<int> charsToDecrypt;
        List<char> CurrentStringList;
        public bool IsTyping
        {
            get { return mTyping; }
        }

        public void Awake()
        {
            mTooltipLabel = GetComponent<UILabel>();
            mTooltipLabel.text = string.Empty;
        }

        /// <summary>
        /// Resets state for a new string and starts the effect. In Decrypt style every index is
        /// marked pending and each position gets a random starting digit.
        /// </summary>
        public void Write(string value)
        {
            mTooltipLabel.text = string.Empty;
            targetString = value;
            currentString = string.Empty;

            if(WriterStyle == Style.Decrypt)
            {
                currentString = string.Empty;
                CurrentStringList = new List<char>();
                charsToDecrypt = new List<int>();
                for (int i = 0; i < value.Length; i++)
                {
                    charsToDecrypt.Add(i);
                    CurrentStringList.Add(CharList[UnityEngine.Random.Range(0, CharList.Count - 1)]);
                }

                // The label holds the plain target until the first Decrypt step replaces it.
                mTooltipLabel.text = value;
            }
            mTyping = true;
        }

        private void Update()
        {
            if (mTyping)
            {
                if (WriterStyle == Style.Decrypt)
                {
                    Decrypt();
                }
                else if (WriterStyle == Style.Typewriter)
                {
                    TypeWrite();
                }
            }
        }

        /// <summary>
        /// Each frame rebuilds the whole string: pending indices get a new random digit, settled
        /// ones get the target character, and then the lowest pending index is settled. For "abc"
        /// that gives three frames of partly scrambled text, then a fourth that writes "abc"
        /// exactly and stops. An empty string stops on the first frame.
        /// </summary>
        private void Decrypt()
        {
            if (charsToDecrypt.Count > 0)
            {
                currentString = string.Empty;

                for (int i = 0; i < targetString.Length; i++)
                {
                    if (charsToDecrypt.Contains(i))
                    {
                        CurrentStringList[i] = CharList[UnityEngine.Random.Range(0, CharList.Count - 1)];
                    }
                    else
                    {
                        CurrentStringList[i] = targetString[i];
                    }

                    currentString = StringUtil.EmptyStringBuilder.Append(currentString).Append(CurrentStringList[i]).ToString();
                }

                mTooltipLabel.text = currentString;
                charsToDecrypt.RemoveAt(0);
            }
            else
            {
                mTooltipLabel.text = targetString;
                mTyping = false;
            }
        }

        /// <summary>
        /// Consumes targetString from the front, so once it finishes only currentString holds the
        /// text. For "hi" the frames show "h_", "hi_", then "hi" and stop.
        /// </summary>
        private void TypeWrite()
        {
            if (targetString.Length > 0)
            {
                currentString = StringUtil.EmptyStringBuilder.Append(currentString).Append(targetString[0]).ToString();
                mTooltipLabel.text = StringUtil.EmptyStringBuilder.Append(currentString).Append('_').ToString();

                targetString = targetString.Substring(1);
            }
            else
            {
                mTooltipLabel.text = currentString;
                mTyping = false;
            }
        }
    }
}
