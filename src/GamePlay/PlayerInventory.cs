/*
 * Holds the player's silver as global static state, never below zero (-5 stores 0), and raises
 * SilverChanged on every SetSilver call, even when the value is unchanged.
 */
using System;
using UnityEngine;

namespace Assets.Scripts.GamePlay
{
    public static class PlayerInventory
    {
        public static int Silver { get; private set; }
        public static event Action<int> SilverChanged;

        public static void SetSilver(int value)
        {
            Silver = Mathf.Max(0, value);
            SilverChanged?.Invoke(Silver);
        }
    }
}
