using UnityEngine;

/// <summary>Clicking a child in the scene view selects this object</summary>
[SelectionBase]
public class SelectionRoot : MonoBehaviour { }
