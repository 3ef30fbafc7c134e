/*
 * Holds JavaScript snippets, as C# strings, for a web tab to run: one removes the WebRTC
 * constructors, one turns window.print into a no-op, and ClipboardGuard cancels the clipboard
 * events that are not allowed.
 */
namespace TerminalManager.Services.PamWeb;

public static class PamWebTabScripts
{
    /// <summary>
    /// guard fixes each WebRTC name to undefined as non-configurable and non-writable, then wraps
    /// window.open so every window it returns is guarded too; each step has its own try/catch so
    /// one failure does not skip the rest.
    /// </summary>
    public const string RemoveWebRtc =
        "(()=>{" +
        "const dp=Object.defineProperty,ap=Reflect.apply;" +
        "const K=[\"RTCPeerConnection\",\"webkitRTCPeerConnection\",\"RTCDataChannel\",\"RTCIceCandidate\",\"RTCSessionDescription\"];" +
        "const guard=w=>{" +
            "for (let i=0;i<K.length;i++) { try { dp(w,K[i],{value:undefined,configurable:false,writable:false}); } catch(e){} } " +
            "try { const open=w.open; if (typeof open===\"function\") dp(w,\"open\",{value:function(){ const r=ap(open,this,arguments); if (r) { try { guard(r); } catch(e){} } return r; },configurable:false,writable:false}); } catch(e){} " +
        "};" +
        "guard(window);" +
        "})();";

    public const string NoPrint =
        "(()=>{try{Object.defineProperty(window,'print',{value:function(){},configurable:false,writable:false});}catch(e){}})();";

    /// <summary>
    /// fromPage false blocks copy and cut, intoPage false blocks paste, with capture-phase
    /// listeners on window and document; for example (true, false) yields ['paste'].
    /// </summary>
    public static string ClipboardGuard(bool fromPage, bool intoPage)
    {
        var kinds = new List<string>();
        if (!fromPage) { kinds.Add("'copy'"); kinds.Add("'cut'"); }
        if (!intoPage) kinds.Add("'paste'");
        return "(()=>{const stop=e=>{e.preventDefault();e.stopImmediatePropagation();};" +
               $"for (const k of [{string.Join(",", kinds)}]) {{ " +
               "window.addEventListener(k,stop,true); document.addEventListener(k,stop,true); " +
               "}})();";
    }

    /// <summary>
    /// Both directions allowed leaves nothing to block, so no script is returned.
    /// </summary>
    public static string? ClipboardGuardOrNull(bool fromPage, bool intoPage)
        => fromPage && intoPage ? null : ClipboardGuard(fromPage, intoPage);
}
