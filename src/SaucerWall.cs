using UnityEngine;

/// <summary>
/// Inner wall of the ring.
/// </summary>
public class SaucerWall : MonoBehaviour { }
