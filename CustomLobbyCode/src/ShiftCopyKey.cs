/*
 * Reports whether either Shift key is held at press time; an input read that throws counts as not
 * held.
 */
namespace CustomLobbyCode;

using System;
using UnityEngine;

internal static class ShiftCopyKey
{
    public static bool IsHeld()
    {
        try
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
