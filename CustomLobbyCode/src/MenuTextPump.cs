/*
 * Carries the menu-text service onto Unity's frame loop and sends any pump exception to the
 * plugin, which logs only the first one.
 */
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace CustomLobbyCode;

/// <summary>
/// Main-thread component that drives <see cref="MenuTextService.Pump"/> once per frame.
/// </summary>
public sealed class MenuTextPump : MonoBehaviour
{
    private MenuTextService? _service;

    public MenuTextPump(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>
    /// Hidden from the IL2CPP type registration, since its parameter is a managed-only type.
    /// </summary>
    [HideFromIl2Cpp]
    internal void Bind(MenuTextService? service)
    {
        _service = service;
    }

    /// <summary>
    /// LateUpdate runs after every Update in a frame; a null service after Bind(null) makes each
    /// call a no-op.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            _service?.Pump();
        }
        catch (Exception ex)
        {
            Plugin.Instance?.ReportMenuPumpError(ex);
        }
    }
}
