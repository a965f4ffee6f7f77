/*
 * Logs focus events with Unity's focus, cursor and time state plus the foreground window's
 * process. It does nothing unless ForjaProjectile.RenderEffects is set.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>Registro económico del foco real del cliente en campaña.</summary>
public static class ClientFocusDiagnostics{
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint processId);

    public static void Report(string kind,bool value){
        if(!ForjaProjectile.RenderEffects)return;
        string owner="no disponible";
        // If the Win32 or process lookup throws, owner stays "no disponible".
        try{GetWindowThreadProcessId(GetForegroundWindow(),out uint id);using(var process=Process.GetProcessById((int)id))owner=process.ProcessName+" pid="+id;}
        catch(Exception){}
        UnityEngine.Debug.Log($"[FOCO] evento={kind} valor={value} focoUnity={Application.isFocused} segundoPlano={Application.runInBackground} cursor={Cursor.lockState} tiempo={Time.unscaledTime:F2}s primerPlano={owner}. Unity no proporciona el motivo del cambio de foco.");
    }
}
