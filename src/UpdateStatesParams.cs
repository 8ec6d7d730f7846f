/*
 * Component holding an inspector-editable list of NameStringCouple entries.
 */
using System.Collections.Generic;
using UnityEngine;
using static Lib.Engine.Params.VisualParams;

public class UpdateStatesParams : MonoBehaviour
{
    public List<NameStringCouple> UpdateStates;
}
