using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

// Transporte de los paquetes de combate (listo, controles, estados) con el servidor de partidas.
// El servidor de partidas escucha en el mismo host que el chat, en su propio puerto.
public sealed class DedicatedBattleNetcode : MonoBehaviour
{
    public const int Port=8766;
    private const float Timeout=4f;

    // Envía un paquete JSON y entrega (código HTTP, cuerpo). Código 0 si no hubo respuesta;
    // 410 cuando la partida ya se cerró.
    public IEnumerator Exchange(string host,string token,string json,Action<long,string> completed)
    {
        if(string.IsNullOrEmpty(host)||string.IsNullOrEmpty(token))
        {
            completed(0,null);yield break;
        }
        string authority=host.IndexOf(':')>=0&&!host.StartsWith("[")?"["+host+"]":host;
        using(UnityWebRequest request=new UnityWebRequest("http://"+authority+":"+Port+"/battle","POST"))
        {
            request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(json??"{}"));
            request.downloadHandler=new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type","application/json");
            request.SetRequestHeader("Authorization",token);
            request.timeout=(int)Timeout;
            UnityWebRequestAsyncOperation operation=request.SendWebRequest();
            double deadline=Time.realtimeSinceStartupAsDouble+Timeout;
            while(!operation.isDone&&Time.realtimeSinceStartupAsDouble<deadline)yield return null;
            if(!operation.isDone)
            {
                request.Abort();completed(0,null);yield break;
            }
            string body=request.result==UnityWebRequest.Result.Success||request.responseCode>0?request.downloadHandler?.text:null;
            completed(request.responseCode,body);
        }
    }
}
