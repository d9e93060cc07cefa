/*
 * Named player input actions.
 */
using UnityEngine;

public enum GameAction
{
    CameraUp,
    CameraDown,
    CameraLeft,
    CameraRight,
    RotateLeft,
    RotateRight,
    RecenterBase,
    /// <summary>
    /// Slot1 to Slot9 are consecutive (7 to 15), so Slot1 + (n - 1) gives slot n for n from 1 to 9.
    /// </summary>
    Slot1,
    Slot2,
    Slot3,
    Slot4,
    Slot5,
    Slot6,
    Slot7,
    Slot8,
    Slot9,
    ShowPlayers,
    Chat,
    ZoomIn,
    ZoomOut,
    SandboxPause,
    SnapWave,
    SnapAction,
    FirstPerson,
    FirstPersonFree,
    FirstPersonHideUi
}
