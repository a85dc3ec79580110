/*
 * Attaches an editable list of SpecialTag values to a GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectTags : MonoBehaviour
{
    public List<SpecialTag> tags;
}
