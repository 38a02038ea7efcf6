/*
 * Defines a MonoBehaviour component that declares no fields or methods of its own.
 */
using UnityEngine;

namespace NorvaLor
{
    public class KillVolume : MonoBehaviour
    {
    }
}
