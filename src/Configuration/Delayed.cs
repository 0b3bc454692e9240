/*
 * Runs an action once after a delay in real time, so a paused or slowed timeScale does not stretch
 * it, using a throwaway GameObject that survives scene loads and hosts the coroutine.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Configuration
{
    public class Delayed : MonoBehaviour
    {
        public static void Run(float delaySeconds, Action action)
        {
            var go = new GameObject("_Delayed");
            DontDestroyOnLoad(go);
            var timer = go.AddComponent<Delayed>();
            timer.StartCoroutine(timer.Coro(delaySeconds, action));
        }

        private IEnumerator Coro(float t, Action a)
        {
            yield return new WaitForSecondsRealtime(t);
            // finally removes the helper object even if the action throws.
            try { a?.Invoke(); }
            finally { Destroy(gameObject); }
        }
    }
}
