/*
 * Wraps Input System keyboard and mouse reads, or a touch state object when Mobile returns one,
 * behind KeyCode, button-index and axis-name calls shaped like the legacy Input class. Every query
 * first checks Blocked, so after ResetInputAxes all reads return false or zero for the rest of
 * that frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>Entrada frame-estable sobre InputSystem o la entrada táctil en móvil.</summary>
public static class GameInput
{
    /// <summary>
    /// Starts at -1, so no frame is blocked before the first reset.
    /// </summary>
    static int resetFrame=-1;
    /// <summary>Al cambiar piloto, no permitas que una tecla ya pulsada dispare al Lanratix nuevo.</summary>
    public static void ResetInputAxes()=>resetFrame=Time.frameCount;
    /// <summary>
    /// Blocks only the exact frame of the reset; reads resume on the next frame.
    /// </summary>
    static bool Blocked=>Time.frameCount==resetFrame;
    static MobileBattleInput Mobile=>null;
    /// <summary>
    /// Button 0 fires left and 1 fires right; any other index, including middle button 2, maps to
    /// None.
    /// </summary>
    static MobileBattleState.Role FireRole(int side)=>side==1?MobileBattleState.Role.FireRight:
                                                       side==0?MobileBattleState.Role.FireLeft:MobileBattleState.Role.None;
    static float MobileAxis(string axis)
    {
        var input=Mobile; if(input==null || !input.CanRead) return 0;
        switch(axis)
        {
        case "Horizontal": return input.State.Movement.x;
        case "Vertical": return input.State.Movement.y;
        case "Mouse X": return input.State.AimDelta.x;
        case "Mouse Y": return input.State.AimDelta.y;
        default: return 0;
        }
    }
    public static Key MapKey(KeyCode key)
    {
        // Relies on A–Z and F1–F12 being contiguous in both enums, so the offset carries over:
        // KeyCode.C is A+2, which gives Key.C.
        if(key>=KeyCode.A&&key<=KeyCode.Z)return Key.A+(key-KeyCode.A);
        // In the Key enum Digit0 comes after Digit9, so Alpha0 is handled separately; Alpha3 gives
        // Digit1+2, which is Digit3.
        if(key>=KeyCode.Alpha0&&key<=KeyCode.Alpha9)return key==KeyCode.Alpha0?Key.Digit0:Key.Digit1+(key-KeyCode.Alpha1);
        if(key>=KeyCode.F1&&key<=KeyCode.F12)return Key.F1+(key-KeyCode.F1);
        switch(key)
        {
        case KeyCode.Space: return Key.Space;
        case KeyCode.Return: return Key.Enter;
        case KeyCode.Escape: return Key.Escape;
        case KeyCode.Tab: return Key.Tab;
        case KeyCode.Home: return Key.Home;
        case KeyCode.RightArrow: return Key.RightArrow;
        case KeyCode.LeftArrow: return Key.LeftArrow;
        case KeyCode.UpArrow: return Key.UpArrow;
        case KeyCode.DownArrow: return Key.DownArrow;
        case KeyCode.RightShift: return Key.RightShift;
        case KeyCode.LeftShift: return Key.LeftShift;
        case KeyCode.RightControl: return Key.RightCtrl;
        case KeyCode.LeftControl: return Key.LeftCtrl;
        }
        // Unmapped keys give None, which KeyButton turns into null and GetKey into false.
        return Key.None;
    }
    static KeyControl KeyButton(KeyCode code)
    {
        Key key=MapKey(code); return Keyboard.current==null||key==Key.None?null:Keyboard.current[key];
    }
    /// <summary>
    /// The comparison with true turns a missing keyboard or an unmapped key into false instead of
    /// null.
    /// </summary>
    public static bool GetKey(KeyCode code)=>!Blocked&&(Mobile!=null?Mobile.CanRead&&Mobile.State.KeyHeld(code):KeyButton(code)?.isPressed==true);
    public static bool GetKeyDown(KeyCode code)=>!Blocked&&(Mobile!=null?Mobile.CanRead&&Mobile.State.KeyDown(code):KeyButton(code)?.wasPressedThisFrame==true);
    static UnityEngine.InputSystem.Controls.ButtonControl MouseButton(int side)
    {
        var mouse=Mouse.current; if(mouse==null)return null;
        return side==0?mouse.leftButton:side==1?mouse.rightButton:side==2?mouse.middleButton:null;
    }
    public static bool GetMouseButton(int side)=>!Blocked&&(Mobile!=null?Mobile.CanRead&&Mobile.State.Held(FireRole(side)):MouseButton(side)?.isPressed==true);
    public static bool GetMouseButtonDown(int side)=>!Blocked&&(Mobile!=null?Mobile.CanRead&&Mobile.State.Pressed(FireRole(side)):MouseButton(side)?.wasPressedThisFrame==true);
    public static bool GetMouseButtonUp(int side)=>!Blocked&&(Mobile!=null?Mobile.CanRead&&Mobile.State.Released(FireRole(side)):MouseButton(side)?.wasReleasedThisFrame==true);
    public static float GetAxisRaw(string axis)
    {
        if(Blocked) return 0;
        if(Mobile!=null) return MobileAxis(axis);
        switch(axis)
        {
        // Opposing keys cancel out: holding D and A gives 0, while D plus RightArrow still gives
        // 1.
        case "Horizontal": return (GetKey(KeyCode.D)||GetKey(KeyCode.RightArrow)?1:0)-(GetKey(KeyCode.A)||GetKey(KeyCode.LeftArrow)?1:0);
        case "Vertical": return (GetKey(KeyCode.W)||GetKey(KeyCode.UpArrow)?1:0)-(GetKey(KeyCode.S)||GetKey(KeyCode.DownArrow)?1:0);
        // Mouse delta is in pixels since the last update, scaled by 0.1.
        case "Mouse X": return (Mouse.current==null?0:Mouse.current.delta.ReadValue().x)*.1f;
        case "Mouse Y": return (Mouse.current==null?0:Mouse.current.delta.ReadValue().y)*.1f;
        default: return 0;
        }
    }
    /// <summary>
    /// No smoothing is applied; it returns the same value as GetAxisRaw.
    /// </summary>
    public static float GetAxis(string axis)=>GetAxisRaw(axis);
}
