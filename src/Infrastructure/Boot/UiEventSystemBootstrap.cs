/*
 * Before the first scene loads, creates one EventSystem with an Input System UI module on an
 * object that survives scene changes; the static flag stops repeat calls from creating another.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Assets.Scripts.Infrastructure.Boot
{
    public static class UiEventSystemBootstrap
    {
        static bool created;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void EnsureEventSystem()
        {
            if (created) return;

            var go = new GameObject("EventSystem (Global)");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
            created = true;
        }
    }
}
