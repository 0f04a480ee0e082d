/*
 * An empty sealed MonoBehaviour; it declares no fields or behaviour of its own.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class BattleDebugTools : MonoBehaviour
{
}
