/*
 * Attaches a ChestId string to a GameObject; the component has no behavior of its own.
 */
using UnityEngine;

namespace Assets.Scripts.GamePlay.World
{
    public sealed class ChestClickTarget : MonoBehaviour
    {
        public string ChestId;
    }
}
